/*
 * Handles the editor's redaction covers and adds layer rotation helpers. Fill matching runs on the
 * thread pool against pixels built from a captured document, and results are applied only if the
 * same source frame is still open. Each async path sets the busy flag first and clears it in
 * finally unless the form is closing; the busy flag makes the other redaction handlers ignore
 * input meanwhile. The review list shows six detections per page, each with a badge, an include
 * toggle and an apply-to-kind button. Toggles add or remove covers by Id, and
 * EnsureRedactionSource clears all review state when the source image changes.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Captures the frame, document and token before awaiting so the background fill is worked out
    /// from one snapshot. Afterwards the result is dropped if another image was opened or the cover
    /// with this Id no longer equals the original, so edits made meanwhile are not overwritten.
    /// </summary>
    private async Task ResolveAndApplyRedactionAsync(PrivacyAnnotation original, PrivacyAnnotation replacement)
    {
        var frame = _document.Original;
        var document = _document;
        var cancellation = _redactionLifetime.Token;
        SetRedactionBusy(true);
        try
        {
            replacement = await Task.Run(
                () => ResolveRedactionFill(CreateRedactionPixels(document), replacement),
                cancellation);
            // Task.Run's token only prevents a task that has not started, so cancellation during
            // the work is checked again here.
            cancellation.ThrowIfCancellationRequested();
            if (!ReferenceEquals(frame, _document.Original) ||
                _document.Objects.FirstOrDefault(item => item.Id == original.Id) != original)
                return;
            ApplyInspectorObject(original, _ => replacement);
            SyncInspector();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception failure)
        {
            // Failures are reported and the cover already in the document stays unchanged, because
            // the replacement is applied only on success.
            ReportEditorWorkFailure("redaction", failure);
            if (!_closing) UpdateRedactionStatus("Could not match this fill; the existing cover was kept.");
        }
        finally
        {
            // The busy flag is only reset while the form is still open.
            if (!_closing)
                SetRedactionBusy(false);
        }
    }

    /// <summary>
    /// The flag chooses the gradient end or the start colour. With a privacy cover selected, the
    /// colour is written to that cover; otherwise it becomes the default for new covers. Picked
    /// colours are stored as opaque BGRA.
    /// </summary>
    private void ChooseRedactionColor(bool end)
    {
        if (_redactionBusy || _closing) return;
        var selected = GetSelected() as PrivacyAnnotation;
        using var dialog = new EditorColorPickerDialog(
            ToDrawingColor(end
                ? selected?.FillEndBgra ?? _redactionDefaultEnd
                : selected?.FillStartBgra ?? _redactionDefaultStart),
            _editorTheme,
            end ? "Gradient end color" : "Redaction fill color");
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        var color = ToOpaqueBgra(dialog.SelectedColor);
        if (selected is not null)
            ApplyInspectorObject(selected, item => end
                ? (PrivacyAnnotation)item with { FillEndBgra = color }
                : (PrivacyAnnotation)item with { FillStartBgra = color });
        else if (end)
            _redactionDefaultEnd = color;
        else
            _redactionDefaultStart = color;
        SyncInspector();
    }

    private void ApplyRedactionGradientDirection()
    {
        // _syncingInspector stops the checkbox changes made by SyncInspector from writing back
        // into the document.
        if (_syncingInspector || _redactionBusy) return;
        if (GetSelected() is PrivacyAnnotation selected)
            ApplyInspectorObject(selected, item => (PrivacyAnnotation)item with { GradientVertical = _redactionGradientVertical.Checked });
        else
            _redactionDefaultVertical = _redactionGradientVertical.Checked;
    }

    private Task ApplyRedactionKindAsync()
    {
        var selected = GetSelected() as PrivacyAnnotation;
        // Does nothing when no privacy cover is selected or the selected one has no sensitive
        // kind.
        return selected?.SensitiveKind is { } kind
            ? ApplyRedactionKindAsync(kind, selected)
            : Task.CompletedTask;
    }

    /// <summary>
    /// Copies the template cover's mode, colours, gradient direction, feather and strength onto
    /// every cover of the given kind, then matches each fill again. Covers that are excluded
    /// (listed in the review but not in the document) are restyled too, so including them later
    /// shows the new fill.
    /// </summary>
    private async Task ApplyRedactionKindAsync(string kind, PrivacyAnnotation selected)
    {
        if (_redactionBusy || _closing) return;
        var originals = _document.Objects.OfType<PrivacyAnnotation>()
            .Where(item => item.SensitiveKind == kind)
            .ToArray();
        // Ids of everything in the document; review covers missing from this set are the excluded
        // ones.
        var includedIds = _document.Objects.Select(item => item.Id).ToHashSet();
        var excluded = _redactionReview
            .Where(entry => entry.Kind == kind)
            .SelectMany(entry => entry.Covers)
            .Where(cover => !includedIds.Contains(cover.Id))
            .ToArray();
        var frame = _document.Original;
        var document = _document;
        var cancellation = _redactionLifetime.Token;
        SetRedactionBusy(true);
        try
        {
            var pixels = await Task.Run(() => CreateRedactionPixels(document), cancellation);
            var replacements = await Task.Run(() => originals.Concat(excluded)
                .Select(item =>
                {
                    // Checked per item so a cancel can stop a long batch partway through.
                    cancellation.ThrowIfCancellationRequested();
                    return ResolveRedactionFill(pixels, item with
                    {
                        Mode = selected.Mode,
                        FillStartBgra = selected.FillStartBgra,
                        FillEndBgra = selected.FillEndBgra,
                        GradientVertical = selected.GradientVertical,
                        FeatherRadius = selected.FeatherRadius,
                        Strength = selected.Strength
                    });
                })
                .ToDictionary(item => item.Id), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // Checks for the same frame before the document is read again after the awaits.
            if (!ReferenceEquals(frame, _document.Original))
                return;
            var currentObjects = _document.Objects.ToDictionary(item => item.Id);
            // All or nothing: if any cover of this kind changed or was removed during the work,
            // the whole batch is dropped.
            if (originals.Any(item => currentObjects.GetValueOrDefault(item.Id) != item))
                return;
            var before = Snapshot();
            // Only covers that are still in the document are replaced here; the excluded covers'
            // new versions are kept in the review entries below.
            _document = _document with
            {
                Objects = _document.Objects
                    .Select(item => replacements.GetValueOrDefault(item.Id) ?? item)
                    .ToArray()
            };
            // Undo is recorded only when the snapshots differ, so restyling that changes nothing
            // adds no undo step.
            if (!SnapshotsEqual(before, Snapshot())) RecordUndo(before, false);
            // The review entries must hold the restyled covers, otherwise toggling one back in
            // would restore the old fill.
            foreach (var entry in _redactionReview.Where(item => item.Kind == kind))
                for (var index = 0; index < entry.Covers.Length; index++)
                    if (replacements.TryGetValue(entry.Covers[index].Id, out var replacement))
                        entry.Covers[index] = replacement;
            QueuePreviewRender(false);
            SyncInspector();
            UpdateRedactionStatus("Applied the selected fill to all " + kind + " covers.");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception failure)
        {
            ReportEditorWorkFailure("redaction", failure);
            if (!_closing) UpdateRedactionStatus("Could not match the fills; existing covers were kept.");
        }
        finally
        {
            if (!_closing)
                SetRedactionBusy(false);
        }
    }

    private void RebuildRedactionReview()
    {
        _redactionReviewPanel.SuspendLayout();
        try
        {
            _redactionReviewToggles.Clear();
            while (_redactionReviewPanel.Controls.Count > 0)
                _redactionReviewPanel.Controls[0].Dispose();
            var count = _redactionReview.Count;
            // Clamps the page to the last one that has items: with 13 detections (12 / 6) gives 2,
            // so pages 0 to 2; with none the page is 0.
            _redactionReviewPage = Math.Clamp(_redactionReviewPage, 0, Math.Max(0, (count - 1) / 6));
            foreach (var entry in _redactionReview.Skip(_redactionReviewPage * 6).Take(6))
                AddRedactionReviewRow(entry);
            if (count > 6) AddRedactionReviewPaging(count);
            ApplyInspectorThemeRecursive(_redactionReviewPanel);
            RegisterRedactionGlass(_redactionReviewPanel);
            // Run after the toggles exist, so their checked state reflects which covers are in the
            // document.
            SyncRedactionReview();
        }
        finally
        {
            _redactionReviewPanel.ResumeLayout(true);
        }
    }

    private void AddRedactionReviewRow(RedactionReviewEntry entry)
    {
        // Each row adds three controls in order: kind badge, include toggle, apply button.
        _redactionReviewPanel.Controls.Add(new RoundedTextBadge
        {
            Text = DescribeSensitiveKind(entry.Kind),
            Width = ScaleEditorMetric(220),
            Height = ScaleEditorMetric(24),
            Radius = 7,
            BackColor = _editorTheme.Badge,
            ForeColor = _editorTheme.Text,
            Font = _inspectorLabelFont ?? Font
        });
        var toggle = new ModernToggle
        {
            Text = entry.Preview,
            Width = ScaleEditorMetric(220),
            Height = ScaleEditorMetric(32),
            AccessibleName = "Include " + DescribeSensitiveKind(entry.Kind) + ": " + entry.Preview,
            Font = _inspectorChoiceFont ?? Font
        };
        // Also fires when SyncRedactionReview sets Checked; ToggleRedactionReview ignores those
        // changes through _syncingRedactionReview.
        toggle.CheckedChanged += (_, _) => ToggleRedactionReview(entry, toggle.Checked);
        _redactionReviewPanel.Controls.Add(toggle);
        _redactionReviewToggles.Add((entry, toggle));
        // Navigate on click; the toggle remains the sole writable include state.
        var badge = (RoundedTextBadge)_redactionReviewPanel.Controls[^2];
        badge.Click += (_, _) => SelectRedactionReviewCover(entry);
        // Uses the selected privacy cover as the fill template when there is one, otherwise the
        // entry's first cover.
        _redactionReviewPanel.Controls.Add(CreateRedactionAction(
            "Apply fill to all " + entry.Kind,
            async () => await ApplyRedactionKindAsync(
                entry.Kind,
                GetSelected() as PrivacyAnnotation ?? entry.Covers[0])));
    }

    private void AddRedactionReviewPaging(int count)
    {
        // Both buttons rebuild the whole panel, and RebuildRedactionReview clamps the new page.
        var previous = CreateRedactionAction("Previous detections", () =>
        {
            _redactionReviewPage--;
            RebuildRedactionReview();
        });
        previous.Enabled = _redactionReviewPage > 0;
        _redactionReviewPanel.Controls.Add(previous);
        var next = CreateRedactionAction("Next detections", () =>
        {
            _redactionReviewPage++;
            RebuildRedactionReview();
        });
        // Next is on only when later items exist: page 1 with 13 items gives 12 < 13, on; with 12
        // items, off.
        next.Enabled = (_redactionReviewPage + 1) * 6 < count;
        _redactionReviewPanel.Controls.Add(next);
    }

    private async Task AddManualMatchedCoverAsync(AnnotationRect rect)
    {
        if (_redactionBusy || _closing) return;
        // The new cover gets a fresh Id, the drawn rectangle and the default corner radius before
        // its fill is matched.
        var seed = CreateRedactionSeed(_editorState.DefaultPrivacyMode, 0) with
        {
            Id = Guid.NewGuid(),
            Rect = rect,
            CornerRadius = _editorState.DefaultCornerRadius
        };
        var frame = _document.Original;
        var document = _document;
        var cancellation = _redactionLifetime.Token;
        SetRedactionBusy(true);
        try
        {
            var matched = await Task.Run(() => ResolveRedactionFill(CreateRedactionPixels(document), seed), cancellation);
            cancellation.ThrowIfCancellationRequested();
            // A new cover has no earlier version to compare with, so only a frame change drops the
            // result.
            if (!ReferenceEquals(frame, _document.Original))
                return;
            ApplyRedactionBatch(new RedactionBatch(
                new[] { matched },
                Array.Empty<RedactionReviewEntry>(),
                "Added a matched redaction cover."), false);
            RecordEditorToolUsage(EditorTool.Privacy);
            // After a cover is placed, the privacy tool gives way to selection mode.
            if (_editorState.Tool == EditorTool.Privacy)
                EnterSelectionMode();
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception failure)
        {
            ReportEditorWorkFailure("redaction", failure);
            if (!_closing) UpdateRedactionStatus("Could not match the fill; no cover was added.");
        }
        finally
        {
            if (!_closing)
                SetRedactionBusy(false);
        }
    }

    /// <summary>
    /// Refreshes review state from the document without toggle events acting on it.
    /// </summary>
    private void SyncRedactionReview()
    {
        _syncingRedactionReview = true;
        try
        {
            // Keep toggle closures aimed at live annotations after an inspector edit.
            var currentCovers = _document.Objects.OfType<PrivacyAnnotation>().ToDictionary(item => item.Id);
            // Replaces stored cover copies with the document's current instance by Id; covers not
            // in the document keep their last stored copy.
            foreach (var entry in _redactionReview)
                for (var index = 0; index < entry.Covers.Length; index++)
                    if (currentCovers.TryGetValue(entry.Covers[index].Id, out var current))
                        entry.Covers[index] = current;
            foreach (var (entry, toggle) in _redactionReviewToggles)
            {
                // A toggle is on only when every cover of its entry is in the document.
                toggle.Checked = entry.Covers.All(cover => currentCovers.ContainsKey(cover.Id));
                toggle.Enabled = !_redactionBusy;
            }
        }
        finally
        {
            _syncingRedactionReview = false;
        }
    }

    /// <summary>
    /// Removes the entry's covers by Id, and when including, appends them at the end of the object
    /// list, after all other objects.
    /// </summary>
    private void ToggleRedactionReview(RedactionReviewEntry entry, bool include)
    {
        if (_syncingRedactionReview || _redactionBusy) return;
        var before = Snapshot();
        var ids = entry.Covers.Select(item => item.Id).ToHashSet();
        var objects = _document.Objects.Where(item => !ids.Contains(item.Id));
        _document = _document with
        {
            Objects = include
                ? objects.Concat(entry.Covers).ToArray()
                : objects.ToArray()
        };
        // If a cover of this entry was selected, selection moves to the entry's first cover or,
        // when excluding, to the base image.
        if (_editorState.SelectedId is Guid selectedId && ids.Contains(selectedId))
        {
            _editorState.SelectedId = include ? entry.Covers[0].Id : null;
            _editorState.BaseImageSelected = !include;
        }
        RecordUndo(before, false);
        QueuePreviewRender(false);
        RefreshLayersPanel(true);
        SyncInspector();
        UpdateRedactionStatus(include
            ? "Included " + entry.Kind + " cover."
            : "Excluded " + entry.Kind + "; its original pixels are visible.");
    }

    private void SelectRedactionReviewCover(RedactionReviewEntry entry)
    {
        // Picks the first of the entry's covers still in the document; does nothing if all are
        // excluded.
        var cover = entry.Covers.FirstOrDefault(item => _document.Objects.Any(current => current.Id == item.Id));
        if (cover is null) return;
        _editorState.SelectedId = cover.Id;
        _editorState.BaseImageSelected = false;
        SyncInspector();
        RefreshLayerSelectionStyles();
        _canvas.Invalidate();
    }

    private void EnsureRedactionSource()
    {
        // Compared by reference, so only a different Original object resets detection results,
        // review rows and status.
        if (ReferenceEquals(_redactionSource, _document.Original)) return;
        _redactionSource = _document.Original;
        // Detection and per-item fills are valid only for the currently opened
        // source image.
        _redactionOcr = null;
        _redactionOtherOcr = null;
        _redactionStatusMessage = null;
        _redactionReview.Clear();
        _redactionReviewToggles.Clear();
        while (_redactionReviewPanel.Controls.Count > 0)
            _redactionReviewPanel.Controls[0].Dispose();
    }

    /// <summary>
    /// Keeps the message so it can be shown again and also puts it in the tool status.
    /// </summary>
    private void UpdateRedactionStatus(string message)
    {
        _redactionStatusMessage = message;
        UpdateToolStatus(message, true);
    }

    private void BuildInspectorRotationRow(FlowLayoutPanel flow)
    {
        _inspectorRotationLabel = AddInspectorLabel(flow, "Rotation (°)");
        _inspectorRotation = CreateInspectorNumber(-180, 180, 0, 1, 1);
        _inspectorRotation.AccessibleName = "Rotation";
        _inspectorRotation.AccessibleDescription = "Turns the layer around its centre. 0 is upright.";
        _inspectorRotation.ValueChanged += (_, _) => ApplyInspectorRotation();
        WireInspectorContinuousEdit(_inspectorRotation);
        flow.Controls.Add(_inspectorRotation);
    }

    private void SyncInspectorRotation(AnnotationObject? selected)
    {
        // The control is disabled for no selection or a layer that cannot rotate, and shows 0
        // then.
        _inspectorRotation.Enabled = selected is not null && selected.SupportsRotation;
        // Rounds to one decimal and keeps the value inside the control's range.
        _inspectorRotation.Value = Math.Clamp(
            (decimal)Math.Round(selected?.EffectiveRotationDegrees ?? 0, 1),
            _inspectorRotation.Minimum,
            _inspectorRotation.Maximum);
    }

    private void ApplyInspectorRotation()
    {
        if (_syncingInspector || GetSelected() is not { SupportsRotation: true } selected)
            return;
        var degrees = decimal.ToDouble(_inspectorRotation.Value);
        ApplyInspectorObject(selected, annotation => WithRotation(annotation, degrees));
    }

    /// <summary>
    /// Normalises to the range (-180, 180] and rounds to 0.1 degree. Example: 190 gives -170; 540
    /// gives IEEERemainder -180, which becomes 180. Non-finite input and unchanged angles return
    /// the same instance, so reference checks in callers see no edit.
    /// </summary>
    private static AnnotationObject WithRotation(AnnotationObject annotation, double degrees)
    {
        if (!annotation.SupportsRotation || !double.IsFinite(degrees))
            return annotation;
        degrees = Math.IEEERemainder(degrees, 360);
        if (degrees <= -180)
            degrees += 360;
        degrees = Math.Round(degrees, 1);
        return degrees == annotation.RotationDegrees
            ? annotation
            : annotation with { RotationDegrees = degrees };
    }

    private static AnnotationObject RotateFromHandle(
        AnnotationObject original,
        AnnotationPoint start,
        AnnotationPoint current)
    {
        // Adds the angle the pointer swept around the rotation centre since the drag started.
        // Example: centre (0,0), start (10,0), current (0,10) adds 90 degrees. Crossing the ±180
        // line (170 to -170) gives -340, which WithRotation normalises to the same turn.
        var center = original.RotationCenter;
        var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        var currentAngle = Math.Atan2(current.Y - center.Y, current.X - center.X);
        var degrees = original.EffectiveRotationDegrees + (currentAngle - startAngle) * 180 / Math.PI;
        // Shift snaps to the rotation detent; otherwise the angle snaps to whole degrees.
        var step = (Control.ModifierKeys & Keys.Shift) == Keys.Shift ? RotationSnapDegrees : 1d;
        return WithRotation(original, Math.Round(degrees / step) * step);
    }

    /// <summary>Preserves the on-canvas position of a counter or cursor turn.</summary>
    private static AnnotationObject KeepTurnAnchor(AnnotationObject before, AnnotationObject after)
    {
        // Nothing to correct for an upright result or an unchanged instance.
        if (after.EffectiveRotationDegrees == 0 || ReferenceEquals(before, after))
            return after;
        // A numbered marker should turn about its badge, and a cursor image
        // about its exported hotspot, rather than about a drifting overall AABB.
        var anchor = before switch
        {
            CounterAnnotation counter => counter.Center,
            CursorAnnotation cursor => cursor.Hotspot,
            _ => new AnnotationPoint(before.Bounds.Left, before.Bounds.Top)
        };
        // Maps the anchor through the old and new rotation and moves the layer by the difference,
        // so the anchor keeps its on-screen spot.
        var beforePoint = before.ToVisual(anchor);
        var afterPoint = after.ToVisual(anchor);
        var deltaX = beforePoint.X - afterPoint.X;
        var deltaY = beforePoint.Y - afterPoint.Y;
        // Offsets below 1e-6 are treated as rounding noise and cause no move.
        return Math.Abs(deltaX) < 0.000001 && Math.Abs(deltaY) < 0.000001
            ? after
            : MoveAnnotation(after, deltaX, deltaY);
    }

    private bool TryLayerSourceToClient(AnnotationObject annotation, AnnotationPoint source, out PointF client)
    {
        // Tilt 3D editing takes priority, then device screen mapping, then the flat image
        // rectangle; in tilt mode this fails when the 3D view cannot be started.
        if (Tilt3DEditActive)
        {
            client = default;
            return BeginTilt3DView() &&
                Tilt3DSourceToClient(source, annotation.EffectiveDepth, out client);
        }
        if (DeviceScreenMapping)
            return TryDeviceSourceToClient(source, out client);
        client = SourceToClient(source, GetImageDisplayRect());
        return true;
    }
}
