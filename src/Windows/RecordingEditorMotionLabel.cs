/*
 * Paints a label in one of two modes, status text or timecode, and animates each text change.
 * Status text fades in, rising slightly when movement is enabled, through a composition sprite
 * when one can be made; otherwise a UiAnimation drives _textProgress and each callback repaints.
 * Timecode text rolls each changed digit vertically, but only for a change flagged by
 * RollNextChange. ShowExportSuccess draws a check mark to the left of the status text; after the
 * fallback animation the check is held for 900 ms, then removed. Playback, hiding, disposal and
 * any text change cut these animations short.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed class RecordingEditorMotionLabel : Label
{
    /// <summary>
    /// The format has no wrapping, so each timecode glyph is measured and drawn on one line,
    /// vertically centred in its cell.
    /// </summary>
    private static readonly StringFormat TimecodeFormat = new(StringFormat.GenericTypographic)
    {
        Alignment = StringAlignment.Near,
        LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoWrap,
    };

    /// <summary>
    /// Fixed at construction; it picks per-digit timecode painting or status painting with the
    /// check mark.
    /// </summary>
    private readonly bool _timecode;
    /// <summary>
    /// Measured width per character, valid only for _glyphFont at _glyphDpi and cleared when either
    /// changes.
    /// </summary>
    private readonly Dictionary<char, float> _glyphWidths = new();
    private UiAnimation? _textAnimation;
    private UiAnimation? _checkAnimation;
    private CancellationTokenSource? _checkHold;
    private bool _playback;
    private bool _rise;
    private bool _checkStroke;
    /// <summary>
    /// Per-index widths for _timecodeLayoutText, whose sum is kept in _timecodeTotalWidth.
    /// </summary>
    private float[] _timecodeWidths = Array.Empty<float>();
    private CompositionSprite? _textSprite;
    private CompositionSprite? _checkSprite;
    private float _timecodeTotalWidth;
    private string _previousText = string.Empty;
    /// <summary>
    /// Text as of the last change; the next change moves it into _previousText, which supplies the
    /// outgoing digits of a roll.
    /// </summary>
    private string _paintedText = string.Empty;
    private string? _timecodeLayoutText;
    private Font? _glyphFont;
    private int _glyphDpi;
    /// <summary>
    /// 1 means the text is settled; values from 0 to 1 are in-flight animation progress.
    /// </summary>
    private float _textProgress = 1f;
    /// <summary>
    /// -1 means no check; any value of 0 or more reserves room for the check, and below 1 it also
    /// drives how much is drawn.
    /// </summary>
    private float _checkProgress = -1f;

    public RecordingEditorMotionLabel(EditorThemePalette theme, bool timecode)
    {
        Theme = theme;
        _timecode = timecode;
        DoubleBuffered = true;
        AccessibleRole = AccessibleRole.StaticText;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }

    public EditorThemePalette Theme { get; set; }

    /// <summary>
    /// One-shot flag, read and cleared by the next OnTextChanged whether or not that change
    /// animates.
    /// </summary>
    public bool RollNextChange { get; set; }

    /// <summary>
    /// Entering playback finishes the text animation and removes the check, so the frequent updates
    /// paint plainly; leaving playback only clears the flag.
    /// </summary>
    public void SetPlayback(bool active)
    {
        _playback = active;
        if (active)
        {
            _textAnimation?.Complete();
            EndTextSprite();
            EndExportSuccess();
            RollNextChange = false;
        }
    }

    protected override void OnTextChanged(EventArgs eventArgs)
    {
        // Read before _paintedText is overwritten, so the outgoing text survives the cleanup
        // below.
        string previous = _paintedText;
        EndExportSuccess();
        // Completing the running animation first leaves _textProgress at its end before a new
        // animation starts.
        _textAnimation?.Complete();
        EndTextSprite();
        _previousText = previous;
        _paintedText = Text;
        // The flag is taken and reset before the TextChanged event is raised, so a handler that
        // sets it affects the following change, not this one.
        bool roll = RollNextChange;
        RollNextChange = false;
        base.OnTextChanged(eventArgs);

        if (!CanAnimateText(roll))
        {
            _textProgress = 1f;
            Invalidate();
            return;
        }

        // Captured per change, so PaintStatus offsets the text only if movement was enabled when
        // this change began.
        _rise = UiMotion.MovementEnabled;
        // Status labels try the sprite first; timecode labels always use the 120 ms animation, and
        // the status fallback runs for 200 ms.
        if (!_timecode && TryStartTextSprite())
            return;
        _textAnimation = UiAnimation.Run(
            this,
            _timecode ? 120 : 200,
            MotionEasing.Standard,
            progress =>
            {
                _textProgress = progress;
                Invalidate();
            });
    }

    /// <summary>
    /// Copies of text, colour, font and ellipsis are captured so the sprite draws the text as it
    /// was when started. Returns false when the text area is empty or no sprite is made, letting
    /// the caller fall back to UiAnimation.
    /// </summary>
    private bool TryStartTextSprite()
    {
        Rectangle bounds = StatusTextBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0)
            return false;

        string text = Text;
        Color color = Enabled ? ForeColor : Theme.TextDisabled;
        Font font = Font;
        bool ellipsis = AutoEllipsis;
        _textSprite = CompositionSprites.FadeRise(
            this,
            bounds,
            graphics => AppTypography.DrawText(
                graphics,
                text,
                font,
                new Rectangle(Point.Empty, bounds.Size),
                color,
                StringAlignment.Near,
                StringAlignment.Center, false, ellipsis),
            4f,
            200,
            EndTextSprite);
        if (_textSprite is null)
            return false;
        _textSprite.ClipToAnchor = true;
        _textSprite.Reanchor();
        // Repaints so PaintStatus sees _textSprite and leaves the text to the sprite.
        Invalidate();
        return true;
    }

    private void EndTextSprite()
    {
        if (_textSprite is null)
            return;
        _textSprite.Dispose();
        _textSprite = null;
        if (!IsDisposed)
            Invalidate();
    }

    /// <summary>
    /// The padded client area, shifted right by the check width while a check is shown; at 144 DPI
    /// that is ceil(24 × 1.5) = 36 px.
    /// </summary>
    private Rectangle StatusTextBounds()
    {
        Rectangle bounds = new(
            Padding.Left,
            Padding.Top,
            Math.Max(0, Width - Padding.Horizontal),
            Math.Max(0, Height - Padding.Vertical));
        if (_checkProgress >= 0f)
        {
            int check = (int)MathF.Ceiling(24 * DeviceDpi / 96f);
            bounds.X += check;
            bounds.Width = Math.Max(0, bounds.Width - check);
        }
        return bounds;
    }

    /// <summary>
    /// Timecode rolls also need movement enabled and equal lengths, since digits are paired by
    /// index: "0:59" to "1:00" rolls, "9:59" to "10:00" just redraws.
    /// </summary>
    private bool CanAnimateText(bool roll)
    {
        return !_playback && Visible && IsHandleCreated && UiMotion.Enabled
            && (!_timecode || roll && UiMotion.MovementEnabled
                && _previousText.Length == Text.Length);
    }

    public void ShowExportSuccess()
    {
        // Any earlier check is removed first, so repeated calls restart the effect.
        EndExportSuccess();
        if (_playback || IsDisposed || !Visible || !IsHandleCreated)
            return;
        // With movement the check is drawn stroke by stroke; without it the full shape fades in by
        // colour.
        _checkStroke = UiMotion.MovementEnabled;
        if (TryStartCheckSprite())
            return;
        // Fallback path: a 320 ms draw, then StartExportSuccessHold keeps the finished check on
        // screen.
        _checkAnimation = UiAnimation.Run(
            this,
            320,
            MotionEasing.Standard,
            progress =>
            {
                _checkProgress = progress;
                Invalidate();
            },
            StartExportSuccessHold);
    }

    private bool TryStartCheckSprite()
    {
        float scale = DeviceDpi / 96f;
        // A column 24 DIPs wide at the left padding, at least 1 px tall.
        RectangleF bounds = new(
            Padding.Left,
            Padding.Top,
            24f * scale,
            Math.Max(1, Height - Padding.Vertical));
        _checkSprite = CompositionSprites.SuccessCheck(
            this,
            bounds,
            Theme.StatusSuccess,
            () =>
            {
                // The completion callback does nothing if EndExportSuccess already cleared the
                // sprite.
                if (_checkSprite is null)
                    return;
                _checkSprite = null;
                _checkProgress = -1f;
                if (!IsDisposed)
                    Invalidate();
            });
        if (_checkSprite is null)
            return false;
        // Set to 1 while the sprite runs, so status text still leaves room for the check even
        // though PaintCheck is skipped.
        _checkProgress = 1f;
        Invalidate();
        return true;
    }

    private void StartExportSuccessHold()
    {
        _checkHold = new CancellationTokenSource();
        // Not awaited; ConfigureAwait(true) resumes on the captured context, so EndExportSuccess
        // runs there after the delay.
        _ = HoldExportSuccessAsync(_checkHold.Token).ConfigureAwait(true);
    }

    private async Task HoldExportSuccessAsync(CancellationToken cancellation)
    {
        try
        {
            await Task.Delay(900, cancellation).ConfigureAwait(true);
            // Rechecked after the delay, because the control may have been disposed or the hold
            // cancelled while waiting.
            if (!IsDisposed && !cancellation.IsCancellationRequested)
                EndExportSuccess();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Safe to call repeatedly: removes the sprite, stops the animation and hold, and marks the
    /// check absent with -1.
    /// </summary>
    private void EndExportSuccess()
    {
        if (_checkSprite is not null)
        {
            _checkSprite.Dispose();
            _checkSprite = null;
        }
        _checkAnimation?.Cancel();
        _checkAnimation = null;
        _checkHold?.Cancel();
        _checkHold?.Dispose();
        _checkHold = null;
        _checkProgress = -1f;
        Invalidate();
    }

    protected override void OnVisibleChanged(EventArgs eventArgs)
    {
        base.OnVisibleChanged(eventArgs);
        if (!Visible)
        {
            _textAnimation?.Complete();
            EndTextSprite();
            EndExportSuccess();
        }
    }

    /// <summary>
    /// The text animation is cancelled here rather than completed, then sprites and the check are
    /// released before the base disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _textAnimation?.Cancel();
            _textAnimation = null;
            EndTextSprite();
            EndExportSuccess();
        }
        base.Dispose(disposing);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        // The normal background is painted only when AeroGlass painted nothing behind the control.
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            OnPaintBackground(eventArgs);
        Rectangle bounds = new(
            Padding.Left,
            Padding.Top,
            Math.Max(0, Width - Padding.Horizontal),
            Math.Max(0, Height - Padding.Vertical));
        if (bounds.Width == 0 || bounds.Height == 0)
            return;
        // Saving the state and clipping to the padded area keeps the painters inside it; Restore
        // undoes the clip and the smoothing mode set by PaintCheck.
        GraphicsState state = eventArgs.Graphics.Save();
        eventArgs.Graphics.SetClip(bounds);
        if (_timecode)
            PaintTimecode(eventArgs.Graphics, bounds);
        else
            PaintStatus(eventArgs.Graphics, bounds);
        eventArgs.Graphics.Restore(state);
    }

    private void PaintStatus(Graphics graphics, Rectangle bounds)
    {
        float scale = DeviceDpi / 96f;
        if (_checkProgress >= 0f)
        {
            // The check is drawn here only without a sprite, but its width is reserved in both
            // cases.
            if (_checkSprite is null)
                PaintCheck(graphics, bounds, scale);
            int check = (int)MathF.Ceiling(24f * scale);
            bounds.X += check;
            bounds.Width = Math.Max(0, bounds.Width - check);
        }
        // While the sprite animates, it draws the text, so only the check is painted here.
        if (_textSprite is not null)
            return;
        // Fades from the back colour toward the text colour; with rise on, at scale 1 and progress
        // 0.5 the text sits round(3) = 3 px lower.
        Color color = UiMotion.Blend(BackColor, Enabled ? ForeColor : Theme.TextDisabled, _textProgress);
        int rise = _rise ? (int)MathF.Round(6f * scale * (1f - _textProgress)) : 0;
        bounds.Y += rise;
        AppTypography.DrawText(
            graphics,
            Text,
            Font,
            bounds,
            color,
            StringAlignment.Near,
            StringAlignment.Center,
            false,
            AutoEllipsis);
    }

    /// <summary>
    /// The check is points a, b, c with its elbow at b. The first 32% of progress draws leg a–b and
    /// the rest draws b–c: at 0.66, (0.66 − 0.32) / 0.68 = 0.5, halfway along b–c. Without stroke
    /// mode the whole shape is drawn and only the colour fades.
    /// </summary>
    private void PaintCheck(Graphics graphics, Rectangle bounds, float scale)
    {
        float x = bounds.Left + 3f * scale;
        float y = bounds.Top + bounds.Height / 2f;
        PointF a = new(x, y);
        PointF b = new(x + 5f * scale, y + 4f * scale);
        PointF c = new(x + 15f * scale, y - 6f * scale);
        float progress = Math.Clamp(_checkProgress, 0f, 1f);
        float drawProgress = _checkStroke ? progress : 1f;
        using Pen pen = new(
            _checkStroke ? Theme.StatusSuccess : UiMotion.Blend(BackColor, Theme.StatusSuccess, progress),
            2f * scale)
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round,
        };
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        if (drawProgress <= 0.32f)
            graphics.DrawLine(pen, a, InterpolatePoint(a, b, drawProgress / 0.32f));
        else
            graphics.DrawLines(pen, new[] { a, b, InterpolatePoint(b, c, (drawProgress - 0.32f) / 0.68f) });
    }

    private static PointF InterpolatePoint(PointF from, PointF to, float progress)
    {
        return new PointF(
            UiMotion.Lerp(from.X, to.X, progress),
            UiMotion.Lerp(from.Y, to.Y, progress));
    }

    private void PaintTimecode(Graphics graphics, Rectangle bounds)
    {
        StringFormat format = TimecodeFormat;
        float[] widths = GetTimecodeWidths(graphics, format);
        // Right alignment starts at the right edge minus the total measured width; any other
        // TextAlign starts at the left edge.
        float x = TextAlign == ContentAlignment.MiddleRight
            ? bounds.Right - _timecodeTotalWidth
            : bounds.Left;
        using SolidBrush brush = new(Enabled ? ForeColor : Theme.TextDisabled);
        System.Drawing.Text.TextRenderingHint previousHint = graphics.TextRenderingHint;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        for (int index = 0; index < Text.Length; index++)
        {
            // Each glyph gets its own cell, one unit wider than its advance so its edge is not
            // clipped by the layout rectangle.
            RectangleF cell = new(x, bounds.Top, widths[index] + 1f, bounds.Height);
            PaintTimecodeDigit(graphics, brush, format, index, cell);
            x += widths[index];
        }
        graphics.TextRenderingHint = previousHint;
    }

    private float[] GetTimecodeWidths(Graphics graphics, StringFormat format)
    {
        // The font is compared by reference, so any new Font instance clears the cache even if it
        // is equal.
        if (!ReferenceEquals(_glyphFont, Font) || _glyphDpi != DeviceDpi)
        {
            _glyphFont = Font;
            _glyphDpi = DeviceDpi;
            _glyphWidths.Clear();
            _timecodeLayoutText = null;
        }
        // The same text returns the cached array without measuring again.
        if (string.Equals(_timecodeLayoutText, Text, StringComparison.Ordinal))
            return _timecodeWidths;

        float[] widths = new float[Text.Length];
        float total = 0f;
        for (int index = 0; index < Text.Length; index++)
        {
            char glyph = Text[index];
            if (!_glyphWidths.TryGetValue(glyph, out float width))
            {
                width = graphics.MeasureString(glyph.ToString(), Font, int.MaxValue, format).Width;
                _glyphWidths[glyph] = width;
            }
            widths[index] = width;
            total += width;
        }
        _timecodeWidths = widths;
        _timecodeTotalWidth = total;
        _timecodeLayoutText = Text;
        return widths;
    }

    private void PaintTimecodeDigit(
        Graphics graphics,
        Brush brush,
        StringFormat format,
        int index,
        RectangleF cell)
    {
        char current = Text[index];
        // A character is drawn plainly unless an animation is running, it has a counterpart in the
        // old text, it is a digit, and that digit changed.
        if (_textProgress >= 1f || index >= _previousText.Length
            || !char.IsDigit(current) || current == _previousText[index])
        {
            graphics.DrawString(current.ToString(), Font, brush, cell, format);
            return;
        }

        // A larger new string rolls upward and a smaller one downward; at progress 0.25 and height
        // 20, the old digit moves up 5 and the new one sits 15 below its place.
        float direction = string.CompareOrdinal(Text, _previousText) >= 0 ? 1f : -1f;
        RectangleF previous = cell;
        previous.Y -= direction * _textProgress * cell.Height;
        graphics.DrawString(_previousText[index].ToString(), Font, brush, previous, format);
        cell.Y += direction * (1f - _textProgress) * cell.Height;
        graphics.DrawString(current.ToString(), Font, brush, cell, format);
    }
}
