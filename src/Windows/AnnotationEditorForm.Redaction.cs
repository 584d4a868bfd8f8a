/*
 * Finds sensitive text in the capture and covers it with privacy annotations. It also animates
 * newly added covers and keeps the inspector's redaction controls in step with the selection.
 * ReadRedactionTextAsync returns the primary OCR reading and a second local reading.
 * BuildRedactionBatch turns those readings into padded covers, either across the whole frame or
 * inside a dragged area. ApplyRedactionBatch then appends the covers to the document, records
 * undo, fills the review list and starts the reveal animation. The reveal fields are shared
 * between PlayRedactionReveal, InvalidateRedactionReveal and DrawRedactionReveal. The
 * _redactionDefault* fields act as defaults whenever no cover is selected.
 */
using System.Drawing.Drawing2D;
using GaldaVio.Core;
using GaldaVio.Imaging;
using GaldaVio.Imaging.Redaction;
using SkiaSharp;
using System.Collections.Frozen;
using System.Numerics;

namespace GaldaVio.Windows;

internal sealed partial class AnnotationEditorForm
{
    /// <summary>
    /// Returns two readings: index 0 is the primary provider and index 1 is the second engine. For
    /// the document's original frame, both tasks are stored in _redactionOcr and
    /// _redactionOtherOcr, so later presses await the same work instead of recognizing again. Any
    /// other frame is read afresh on every call.
    /// </summary>
    private async Task<CapturedTextAnalysisResult[]> ReadRedactionTextAsync(RedactionPixels pixels,
        CancellationToken cancellation)
    {
        var frame = pixels.Frame;
        if (!ReferenceEquals(frame, _document.Original))
        {
            // The primary task is started before awaiting, so both engines run at the same time.
            var primary = Task.Run(() => RecognizeRedactionTextAsync(frame, cancellation), cancellation);
            var others = ReadOtherRedactionTextAsync(frame, cancellation);
            var reading = await primary;
            return [reading, await others];
        }

        _redactionOcr ??= Task.Run(() => RecognizeRedactionTextAsync(frame, cancellation), cancellation);
        _redactionOtherOcr ??= ReadOtherRedactionTextAsync(frame, cancellation);
        var first = await _redactionOcr;
        return [first, await _redactionOtherOcr];
    }

    /// <summary>
    /// Reports a missing or unavailable provider as an Unavailable result instead of throwing.
    /// BuildRedactionBatch can therefore still cover a dragged rectangle and show the reason.
    /// </summary>
    private async Task<CapturedTextAnalysisResult> RecognizeRedactionTextAsync(AcquiredFrame frame,
        CancellationToken cancellation)
    {
        if (_redactionOcrProvider is null)
        {
            return CapturedTextAnalysisResult.Unavailable("Selected OCR provider is not registered.");
        }

        var availability = _redactionOcrProvider.GetAvailability();
        if (!availability.IsAvailable)
        {
            return CapturedTextAnalysisResult.Unavailable(availability.Message);
        }

        var tag = _settings.OcrLanguage;
        // The "auto" setting becomes a null language, so the provider chooses the language itself.
        var language = tag == "auto" ? null : tag;
        if (_redactionOcrProvider is WindowsCapturedTextAnalyzer windows)
        {
            var bgra = new BgraFrame(frame.BgraPixels, frame.Width, frame.Height);
            // The Windows analyzer gets the raw BGRA buffer through its recall path. Every other
            // provider gets the frame wrapped as an OriginalCapture.
            return await windows.AnalyzeWithRecallAsync(bgra, language, cancellation).ConfigureAwait(false);
        }

        return await _redactionOcrProvider
            .AnalyzeAsync(new OriginalCapture(frame), language, cancellation)
            .ConfigureAwait(false);
    }

    /// Reads the frame with the other local OCR engine when the primary is RapidOCR or the
    /// Windows analyzer; otherwise reports that nothing ran.
    private Task<CapturedTextAnalysisResult> ReadOtherRedactionTextAsync(
        AcquiredFrame frame, CancellationToken cancellation)
    {
        var primaryIsRapid = _redactionOcrProvider is RapidOcrPpOcrProvider;
        if (!primaryIsRapid && _redactionOcrProvider is not WindowsCapturedTextAnalyzer)
        {
            return Task.FromResult(CapturedTextAnalysisResult.NotRun);
        }

        var tag = _settings.OcrLanguage == "auto" ? null : _settings.OcrLanguage;
        var pixels = new BgraFrame(frame.BgraPixels, frame.Width, frame.Height);
        // Runs on the thread pool, so the second engine does not block the caller.
        return Task.Run(() => RedactionTextReader.ReadOtherAsync(pixels, primaryIsRapid, tag, cancellation),
            cancellation);
    }

    /// <summary>
    /// With no area, every classified detection in the frame becomes a review entry. With an area,
    /// only text boxes inside it are covered. Only readings[0]'s reason code appears in messages.
    /// The dragged area is in document coordinates, while the readings are in frame pixels.
    /// </summary>
    private static RedactionBatch BuildRedactionBatch(RedactionPixels frame,
        CapturedTextAnalysisResult[] readings, ImagePixelRect? area, PrivacyAnnotation seed,
        CancellationToken cancellation)
    {
        var fullFrame = ImagePixelRect.WholeFrame(frame.Frame);
        var anyOcr = RedactionTextReader.AnySucceeded(readings);
        var reason = readings[0].ReasonCode;
        if (area is not { } dragged)
        {
            if (!anyOcr)
            {
                return new RedactionBatch(Array.Empty<PrivacyAnnotation>(), Array.Empty<RedactionReviewEntry>(),
                    "Smart redact: OCR unavailable or recognition failed. " + reason);
            }

            var matches = RedactionTextReader.Classify(readings, fullFrame, 4);
            cancellation.ThrowIfCancellationRequested();
            // Each match becomes one review entry. Each of its boxes becomes one cover tagged with
            // the match kind, so a multi-line match yields several covers under one entry.
            var entries = matches.Select(match => new RedactionReviewEntry(match.Kind.ToString(),
                match.MaskedPreview,
                match.Boxes.Select(box => CreateResolvedCover(frame, box, seed, match.Kind.ToString(), cancellation)).ToArray()))
                .ToArray();
            // The batch covers are flattened from the entries, so the review list and the document
            // share the same cover Ids.
            return new RedactionBatch(entries.SelectMany(entry => entry.Covers).ToArray(), entries,
                entries.Length == 0
                    ? "Smart redact found nothing to cover. It can miss things, so check the image before sharing."
                    : $"Smart redact covered {entries.Length} detections. It can miss things, so check the image before sharing.");
        }

        // Subtracts the frame offset to reach frame pixels. For example, offset (100, 50) and a
        // dragged left edge of 130 give a box left edge of 30. CreateResolvedCover adds the offset
        // back.
        var clickedBox = new ImagePixelRect(dragged.Left - frame.OffsetX, dragged.Top - frame.OffsetY,
            dragged.Right - frame.OffsetX, dragged.Bottom - frame.OffsetY);
        var found = RedactionTextReader.SelectTextBoxes(readings, clickedBox, fullFrame, 4);
        var noText = found.Count == 0;
        // When no text is found, the whole dragged rectangle becomes the single box, so a drag
        // always produces at least one cover.
        var boxes = noText
            ? new List<ImagePixelRect> { clickedBox }
            : found;
        var covers = boxes.Select(box => CreateResolvedCover(frame, box, seed, null, cancellation)).ToArray();
        var message = noText
            ? anyOcr
                ? "No text found in the area; covered the full dragged rectangle."
                : "OCR unavailable; covered the full dragged rectangle. " + reason
            : $"Redacted {covers.Length} text lines in the selected area.";
        // Area batches carry no review entries, so ApplyRedactionBatch skips the review branch for
        // them.
        return new RedactionBatch(covers, Array.Empty<RedactionReviewEntry>(), message);
    }

    /// <summary>
    /// Builds a template cover with an empty Id and a default rect. CreateResolvedCover gives every
    /// copy its own Id and rect. Corner and feather radii start at zero.
    /// </summary>
    private PrivacyAnnotation CreateRedactionSeed(PrivacyMode mode, int padding)
    {
        return new PrivacyAnnotation(Guid.Empty, default, mode, _editorState.DefaultPrivacyStrength)
        {
            PaddingPixels = padding,
            FillStartBgra = _redactionDefaultStart,
            FillEndBgra = _redactionDefaultEnd,
            GradientVertical = _redactionDefaultVertical,
            CornerRadius = 0,
            FeatherRadius = 0
        };
    }

    /// <summary>
    /// Grows the box by the padding on every side and shifts it into document coordinates. For
    /// example, box (30, 20, 60×10), offset (100, 50) and padding 3 give rect (127, 67, 66×16).
    /// </summary>
    private static PrivacyAnnotation CreateResolvedCover(RedactionPixels frame, ImagePixelRect box,
        PrivacyAnnotation seed, string? kind, CancellationToken cancellation)
    {
        var padding = seed.PaddingPixels;
        var cover = seed with
        {
            Id = Guid.NewGuid(),
            SensitiveKind = kind,
            Rect = new AnnotationRect(box.Left + frame.OffsetX - padding, box.Top + frame.OffsetY - padding,
                box.Width + padding * 2, box.Height + padding * 2)
        };
        // Checked once per cover, so a long batch stops between covers.
        cancellation.ThrowIfCancellationRequested();
        return ResolveRedactionFill(frame, cover);
    }

    /// <summary>
    /// Only the two gradient modes sample pixels; every other mode returns the cover unchanged. The
    /// rect is shifted back into frame pixels, padding included. The stride is Width × 4 because
    /// each BGRA pixel takes four bytes.
    /// </summary>
    private static PrivacyAnnotation ResolveRedactionFill(RedactionPixels pixels, PrivacyAnnotation cover)
    {
        if (cover.Mode is not (PrivacyMode.Gradient or PrivacyMode.SmoothGradient))
        {
            return cover;
        }

        var frame = pixels.Frame;
        var rect = cover.Rect;
        rect = rect with { X = rect.X - pixels.OffsetX, Y = rect.Y - pixels.OffsetY };
        var fill = RedactionFillResolver.Resolve(frame.BgraPixels.Span, frame.Width, frame.Height,
            frame.Width * 4, rect, cover.Mode);
        return cover with { FillStartBgra = fill.StartBgra, FillEndBgra = fill.EndBgra, GradientVertical = fill.Vertical };
    }

    private void ApplyRedactionBatch(RedactionBatch batch, bool review)
    {
        // Taken before any change, so undo returns to the document as it was before this batch.
        var before = Snapshot();
        var applied = batch.Covers;
        if (review && batch.Entries.Length > 0)
        {
            // The first reviewed batch fills the panel; later presses keep that list
            // and put back only its covers that are no longer in the document.
            if (_redactionReview.Count == 0)
            {
                _redactionReview.AddRange(batch.Entries);
            }
            else
            {
                var existingIds = _document.Objects.Select(item => item.Id).ToHashSet();
                // When every stored cover is still in the document, applied is empty, and nothing
                // is added or recorded for undo.
                applied = _redactionReview.SelectMany(entry => entry.Covers).Where(item => !existingIds.Contains(item.Id)).ToArray();
            }

            RebuildRedactionReview();
        }

        // An empty result still refreshes the inspector and shows the batch message below.
        if (applied.Length > 0)
        {
            _document = _document with { Objects = _document.Objects.Concat(applied).ToArray() };
            _editorState.SelectedId = applied[0].Id;
            _editorState.BaseImageSelected = false;
            RecordUndo(before, false);
            QueuePreviewRender(false);
            RefreshLayersPanel(true);
            PlayRedactionReveal(applied);
        }

        SyncInspector();
        if (review && batch.Entries.Length > 0)
        {
            ShowInspectorTab(true);
            ShowInspector();
        }

        UpdateRedactionStatus(batch.Message);
    }

    /// <summary>
    /// Cancels any running reveal first, so only one animation owns the reveal fields.
    /// </summary>
    private void PlayRedactionReveal(IReadOnlyList<PrivacyAnnotation> covers)
    {
        _redactionReveal?.Cancel();
        _redactionReveal = null;
        if (!UiMotion.Enabled || covers.Count == 0)
        {
            return;
        }

        // Covers on roughly the same text row reveal left to right before the next row.
        var rowHeight = Math.Max(1d, covers.Average(cover => cover.Bounds.Normalize().Height));
        _redactionRevealRects = covers
            .Select(cover => cover.Bounds.Normalize())
            .OrderBy(rect => Math.Round(rect.Top / rowHeight))
            .ThenBy(rect => rect.Left)
            .ToArray();
        // Each cover animates for 300 ms, and starts are spread by at most 40 ms. For 3 covers,
        // 420/2 = 210 is capped to 40, giving a total of 380 ms. For 12 covers the stagger is
        // 420/11 ≈ 38.2 ms. The total never exceeds 720 ms.
        _redactionRevealStaggerMs = _redactionRevealRects.Length <= 1
            ? 0f
            : Math.Min(40f, 420f / (_redactionRevealRects.Length - 1));
        var total = 300f + _redactionRevealStaggerMs * (_redactionRevealRects.Length - 1);
        _redactionRevealElapsedMs = 0f;
        _redactionReveal = UiAnimation.Run(_canvas, (int)Math.Ceiling(total), MotionEasing.Linear,
            amount =>
            {
                // Maps animation progress from 0 to 1 onto elapsed milliseconds, which drives each
                // cover's own progress.
                _redactionRevealElapsedMs = amount * total;
                InvalidateRedactionReveal();
            },
            () =>
            {
                // Clearing _redactionReveal first stops DrawRedactionReveal from painting.
                // Invalidating while the rects are still set erases the last frame. Only then are
                // the rects dropped.
                _redactionReveal = null;
                InvalidateRedactionReveal();
                _redactionRevealRects = Array.Empty<AnnotationRect>();
                _redactionRevealDirty = Rectangle.Empty;
            });
    }

    /// <summary>
    /// Repaints the union of every cover's client rect, inflated by 4 px scaled for DPI (6 px at
    /// 144 DPI). The previous dirty area is added, so pixels painted on the last frame get cleared.
    /// </summary>
    private void InvalidateRedactionReveal()
    {
        if (_canvas.IsDisposed)
        {
            return;
        }

        var imageRect = GetImageDisplayRect();
        var inflate = (int)Math.Ceiling(4f * Math.Max(1f, _canvas.DeviceDpi / 96f));
        var dirty = Rectangle.Empty;
        foreach (var rect in _redactionRevealRects)
        {
            var client = Rectangle.Inflate(SourceRectToClient(rect, imageRect), inflate, inflate);
            dirty = dirty.IsEmpty ? client : Rectangle.Union(dirty, client);
        }

        var invalid = _redactionRevealDirty.IsEmpty ? dirty : Rectangle.Union(_redactionRevealDirty, dirty);
        _redactionRevealDirty = dirty;
        if (!invalid.IsEmpty)
        {
            _canvas.Invalidate(invalid);
        }
    }

    /// <summary>
    /// A cover draws only while its progress, (elapsed − index × stagger) / 300, lies strictly
    /// between 0 and 1. The outline alpha follows sin(π·p) × 0.85 × 255 and peaks near 216 at p =
    /// 0.5.
    /// </summary>
    private void DrawRedactionReveal(Graphics graphics, Rectangle imageRect)
    {
        if (_redactionReveal is null || imageRect.IsEmpty)
        {
            return;
        }

        var scale = Math.Max(1f, _canvas.DeviceDpi / 96f);
        var accent = _editorTheme.Accent;
        // Without movement, only the fading outline is drawn and the sweep is skipped.
        var sweep = UiMotion.MovementEnabled;
        var smoothing = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        for (var index = 0; index < _redactionRevealRects.Length; index++)
        {
            var progress = (_redactionRevealElapsedMs - index * _redactionRevealStaggerMs) / 300f;
            if (progress <= 0f || progress >= 1f)
            {
                continue;
            }

            var client = SourceRectToClient(_redactionRevealRects[index], imageRect);
            if (client.Width <= 0 || client.Height <= 0)
            {
                continue;
            }

            using (var outline = new Pen(Color.FromArgb((int)(MathF.Sin(MathF.PI * progress) * 0.85f * 255f), accent),
                       1.5f * scale))
            {
                graphics.DrawRectangle(outline, client);
            }

            if (!sweep)
            {
                continue;
            }

            // The sweep edge crosses the cover from left to right with the emphasized easing. A
            // trail of at least 6 scaled px, or 22% of the width, follows it. The trail fades as 1
            // − p².
            var edge = client.Left + client.Width * UiMotion.Ease(MotionEasing.Emphasized, progress);
            var tail = Math.Max(6f * scale, client.Width * 0.22f);
            var trail = RectangleF.FromLTRB(Math.Max(client.Left, edge - tail), client.Top, edge, client.Bottom);
            var fade = 1f - progress * progress;
            if (trail.Width >= 1f)
            {
                using var brush = new LinearGradientBrush(
                    new RectangleF(trail.Left - 1f, trail.Top, trail.Width + 2f, trail.Height),
                    Color.FromArgb(0, accent), Color.FromArgb((int)(110f * fade), accent),
                    LinearGradientMode.Horizontal);
                graphics.FillRectangle(brush, trail);
            }

            using var line = new Pen(Color.FromArgb((int)(230f * fade), accent), 2f * scale);
            graphics.DrawLine(line, edge, client.Top, edge, client.Bottom);
        }

        // Restores the caller's smoothing mode, so later drawing on the same Graphics is
        // unaffected.
        graphics.SmoothingMode = smoothing;
    }

    /// <summary>
    /// Turns a detection kind into a display label. Kinds not listed pass through unchanged.
    /// </summary>
    private static string DescribeSensitiveKind(string kind)
    {
        return kind switch
        {
            "ApiKey" => "API key",
            "Jwt" => "Access token",
            "CredentialUrl" => "Credential URL",
            "IpAddress" => "IP address",
            "PaymentCard" => "Card number",
            "CardSecurity" => "Card expiry or code",
            "Iban" => "IBAN",
            "PrivateKey" => "Private key",
            "NationalId" => "National ID",
            "BirthDate" => "Date of birth",
            "Address" => "Street address",
            _ => kind
        };
    }

    private void ApplyRedactionTheme()
    {
        // Before the button exists this returns early, so the review panel is not registered
        // either.
        if (_smartRedactButton is null)
        {
            return;
        }

        _smartRedactButton.TileTheme = _editorTheme;
        _smartRedactButton.BackColor = _editorTheme.Button;
        _smartRedactButton.ForeColor = _editorTheme.Text;
        _smartRedactButton.FocusRingColor = _editorTheme.FocusRing;
        _smartRedactButton.FlatAppearance.MouseOverBackColor = _editorTheme.ButtonHover;
        _smartRedactButton.FlatAppearance.MouseDownBackColor = _editorTheme.ButtonActive;
        _smartRedactButton.Invalidate();
        RegisterRedactionGlass(_redactionReviewPanel);
    }

    private void SetRedactionBusy(bool busy)
    {
        // SetEditorBusy runs only when the state actually changes, so repeated calls with the same
        // value do not toggle it again.
        if (_redactionBusy != busy)
        {
            SetEditorBusy(busy);
        }

        _redactionBusy = busy;
        _smartRedactButton.Enabled = !busy;
        _smartRedactButton.Icon = busy ? GaldaVioIcon.Sparkle : GaldaVioIcon.SmartRedact;
        _smartRedactButton.AccessibleName = busy ? "Smart redact — working locally" : "Smart redact";
        _smartRedactButton.Text = busy ? "Detecting…" : "Smart redact";
        SetRailHelp(_smartRedactButton, _smartRedactButton.AccessibleName,
            busy
                ? "Local recognition and fill matching in progress."
                : "Detect sensitive text locally and review the covers.");
        if (_modernToolButtons.TryGetValue(EditorTool.RedactArea, out var rectButton))
        {
            rectButton.Enabled = !busy;
        }

        SyncInspector();
    }

    /// <summary>
    /// Shows the selected cover's values, or the defaults when nothing is selected. Padding is
    /// clamped to 0–32 for the control. The colour masks keep the low 24 bits and drop the top
    /// byte.
    /// </summary>
    private void SyncRedactionInspector(PrivacyAnnotation? privacy, bool defaults)
    {
        EnsureRedactionSource();
        _redactionPadding.Enabled = !_redactionBusy && (privacy is not null || defaults);
        _redactionPadding.Value = Math.Clamp(privacy?.PaddingPixels ?? _redactionDefaultPadding, 0, 32);
        _redactionGradientVertical.Checked = privacy?.GradientVertical ?? _redactionDefaultVertical;
        _redactionStartColor.Text = $"Fill color #{(privacy?.FillStartBgra ?? _redactionDefaultStart) & 0xFFFFFFu:X6}";
        _redactionEndColor.Text = $"End color #{(privacy?.FillEndBgra ?? _redactionDefaultEnd) & 0xFFFFFFu:X6}";
        // Uses &= so that a busy state can only disable the mode picker, never re-enable it.
        _inspectorPrivacyMode.Enabled &= !_redactionBusy;
        _redactionApplyKind.Enabled = !_redactionBusy;
        _redactionStartColor.Enabled = !_redactionBusy;
        _redactionEndColor.Enabled = !_redactionBusy;
        SyncRedactionReview();
    }

    private void SyncRedactionVisibility(bool privacy, PrivacyAnnotation? selected)
    {
        var mode = selected?.Mode ?? RedactionFillChoices.At(_inspectorPrivacyMode.SelectedIndex);
        // `is` binds tighter than &&, so this reads as privacy && (mode is SolidColor or
        // ColorGradient). The end colour and orientation apply only to ColorGradient.
        var rectArea = privacy && mode is PrivacyMode.SolidColor or PrivacyMode.ColorGradient;
        var gradientColor = rectArea && mode == PrivacyMode.ColorGradient;
        var detected = selected?.SensitiveKind is not null;
        SetInspectorFieldVisible(_redactionPaddingLabel, _redactionPadding, privacy);

        // Fields that are about to appear rise in once their visible stack has laid out.
        var fields = new List<Control>(4);
        // Fields are collected before visibility changes, so only fields that newly appear
        // animate.
        if (rectArea && !_redactionStartColor.Visible) fields.Add(_redactionStartColor);
        if (gradientColor && !_redactionEndColor.Visible) fields.Add(_redactionEndColor);
        if (gradientColor && !_redactionGradientVertical.Visible) fields.Add(_redactionGradientVertical);
        if (detected && !_redactionApplyKind.Visible) fields.Add(_redactionApplyKind);
        // The rise-in runs only when the parent was already shown with a handle; on first display
        // the fields simply appear.
        var stackShown = _redactionStartColor.Parent is { Visible: true, IsHandleCreated: true };
        _redactionStartColor.Visible = rectArea;
        _redactionEndColor.Visible = gradientColor;
        _redactionGradientVertical.Visible = gradientColor;
        _redactionApplyKind.Visible = detected;
        _redactionReviewPanel.Visible = _redactionReview.Count > 0;
        if (stackShown && fields.Count > 0
            && _redactionStartColor.Parent is Control changed)
        {
            changed.PerformLayout();
            UiReveal.RiseIn(changed, fields, 8, 220, 45);
        }
    }

    private async Task ApplyInspectorPrivacyModeAsync()
    {
        // _syncingInspector blocks changes raised while the inspector is filling its controls.
        if (_syncingInspector || _redactionBusy || _inspectorPrivacyMode.SelectedIndex < 0)
        {
            return;
        }

        var mode = RedactionFillChoices.At(_inspectorPrivacyMode.SelectedIndex);
        if (GetSelected() is PrivacyAnnotation privacy)
        {
            // Blur keeps a feather of at least 18, and every other mode resets it to 0. The OR
            // with 0xFF000000 sets the top byte, so both colours become opaque.
            await ResolveAndApplyRedactionAsync(privacy, privacy with
            {
                Mode = mode,
                FeatherRadius = mode == PrivacyMode.Blur ? Math.Max(18, privacy.FeatherRadius) : 0,
                FillStartBgra = privacy.FillStartBgra | 0xFF000000u,
                FillEndBgra = privacy.FillEndBgra | 0xFF000000u
            });
        }
        else if (!_editorState.BaseImageSelected)
        {
            // With nothing selected, the choice becomes the default for the active tool: the area
            // tool and the other privacy tools keep separate defaults.
            if (_editorState.Tool == EditorTool.RedactArea)
            {
                _editorState.DefaultRedactionFillMode = mode;
            }
            else
            {
                _editorState.DefaultPrivacyMode = mode;
            }

            SyncInspector();
        }
        RefreshRailVariantPresentation();
    }

    private async Task ApplyRedactionPaddingAsync()
    {
        if (_syncingInspector || _redactionBusy)
        {
            return;
        }

        var value = decimal.ToInt32(_redactionPadding.Value);
        // With no selected cover, only the default for future covers changes.
        if (GetSelected() is not PrivacyAnnotation privacy)
        {
            _redactionDefaultPadding = value;
            return;
        }

        // Grows or shrinks the rect by the change on every side, keeping it centred. For example,
        // padding 4 → 7 gives a delta of 3, turning (10, 10, 50×20) into (7, 7, 56×26). Width and
        // height never fall below 1.
        var delta = value - privacy.PaddingPixels;
        var rect = privacy.Rect.Normalize();
        await ResolveAndApplyRedactionAsync(privacy, privacy with
        {
            PaddingPixels = value,
            Rect = new AnnotationRect(rect.Left - delta, rect.Top - delta,
                Math.Max(1, rect.Width + delta * 2), Math.Max(1, rect.Height + delta * 2))
        });
    }
}
