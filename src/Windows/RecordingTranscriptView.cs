/*
 * Flows the tokens left to right like wrapped text and keeps one rectangle per token in `_bounds`.
 * `EnsureLayout` rebuilds these rectangles lazily during paint, after new tokens, a resize or a
 * DPI change have marked them stale. The rectangles are in content coordinates: paint subtracts
 * `_scroll` and hit testing adds it. Mouse and arrow keys set an inclusive index range around
 * `_anchor` through `Select`. `RaiseCut` turns that range into one source-time span, clears the
 * selection and raises `CutRequested`. `_timeline` is read by `IsCut` on every paint, so
 * `SetTranscript` is expected before the first paint with tokens.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Shows the subtitle words as running text. Words cut from the project are struck through, the
/// word under the playhead is marked, and pauses show as small time chips. A click seeks to the
/// word; a drag or Shift+click selects a run of words, and Delete or Backspace asks to cut the
/// run (or to restore it, when every selected word is already cut).
/// </summary>
internal sealed class RecordingTranscriptView : Control, IThemedControl
{
    /// <summary>
    /// Sizes in device-independent pixels, turned into pixels by `Dip`; at 144 DPI the 10 DIP
    /// padding becomes 15 px.
    /// </summary>
    private const float PaddingDip = 10f;
    private const float WordGapDip = 5f;
    private const float LineGapDip = 6f;
    private const int WheelStepDip = 40;

    /// <summary>
    /// Holds one rectangle per token at the same index, before scrolling; only meaningful while
    /// `_layoutValid` is true.
    /// </summary>
    private readonly List<RectangleF> _bounds = new();
    private RecordingTranscriptToken[] _tokens = Array.Empty<RecordingTranscriptToken>();
    private RecordingProjectTimeline _timeline;
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private Font _font;
    private Font _pauseFont;
    /// <summary>
    /// Holds the source time of the playhead; null means no word is marked.
    /// </summary>
    private long? _playhead;
    /// <summary>
    /// All three are token indexes, -1 when unset; start and end are inclusive and kept ordered by
    /// `Select`, while the anchor is the fixed end that Shift extends from.
    /// </summary>
    private int _anchor = -1;
    private int _selectionStart = -1;
    private int _selectionEnd = -1;
    private bool _dragging;
    /// <summary>
    /// Separates a plain click, which seeks on release, from a drag or Shift+click, which only
    /// selects.
    /// </summary>
    private bool _dragMoved;
    /// <summary>
    /// Holds the pixels of content scrolled off the top, kept within 0..`MaximumScroll`.
    /// </summary>
    private int _scroll;
    private float _contentHeight;
    private bool _layoutValid;

    public RecordingTranscriptView()
    {
        // Selectable together with `TabStop` lets the control take focus, so the keys in
        // `OnKeyDown` reach it.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.Text;
        AccessibleName = "Transcript";
        _font = AppTypography.Create(9.5f);
        _pauseFont = AppTypography.Create(8f);
    }

    /// <summary>Raised with the source time of the clicked word.</summary>
    public event EventHandler<long>? SeekRequested;

    /// <summary>Raised when the selected words are to be cut or put back.</summary>
    public event EventHandler<RecordingTranscriptRangeEventArgs>? CutRequested;

    public IReadOnlyList<RecordingTranscriptToken> Tokens => _tokens;

    /// <summary>
    /// Replaces the words and the timeline that says which of them are cut. The selection is
    /// kept when the words are the same ones, and dropped otherwise.
    /// </summary>
    public void SetTranscript(IReadOnlyList<RecordingTranscriptToken> tokens, RecordingProjectTimeline timeline)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        // The test is by reference, so passing back the array that `Tokens` returns keeps the
        // selection and layout, while a new list with equal words counts as different.
        bool same = ReferenceEquals(tokens, _tokens);
        if (!same)
        {
            // Copies into a private array so a later change to the caller's list cannot shift
            // indexes away from `_bounds`.
            _tokens = [.. tokens];
            ClearSelection();
            _layoutValid = false;
        }
        // The timeline is replaced even for the same words, so struck-through marks follow new
        // cuts.
        _timeline = timeline;
        Invalidate();
    }

    /// <summary>Marks the word at this source time; null clears the mark.</summary>
    public void SetPlayhead(long? source100Nanoseconds)
    {
        if (_playhead == source100Nanoseconds) return;
        int before = IndexAt(_playhead);
        _playhead = source100Nanoseconds;
        int after = IndexAt(_playhead);
        // Repaints only when the marked word changes; moving from 1.0 s to 1.2 s inside a word
        // spanning 0.9–1.5 s returns here.
        if (before == after) return;
        Invalidate();
        // Scrolls the new word into view; `EnsureVisible` does nothing while dragging, before the
        // first layout, or when no word is under the playhead.
        EnsureVisible(after);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        BackColor = theme.Input;
        ForeColor = theme.Text;
        Invalidate();
    }

    /// <summary>True when the token lies wholly inside time the project has cut.</summary>
    private bool IsCut(RecordingTranscriptToken token) =>
        token.Duration100Nanoseconds > 0
            ? _timeline.Removed(token.Start100Nanoseconds, token.End100NanosecondsExclusive) >= token.Duration100Nanoseconds
            : _timeline.CutAt(token.Start100Nanoseconds) is not null;

    /// <summary>
    /// Linear scan that skips pauses, so a playhead inside a pause marks nothing; ends are
    /// exclusive, so a time equal to a word's end falls to the next word.
    /// </summary>
    private int IndexAt(long? source)
    {
        if (source is not { } time) return -1;
        for (int index = 0; index < _tokens.Length; index++)
        {
            if (!_tokens[index].IsPause && time >= _tokens[index].Start100Nanoseconds
                && time < _tokens[index].End100NanosecondsExclusive)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// At 120 DPI, 10 DIP becomes 12.5 px.
    /// </summary>
    private float Dip(float value) => value * DeviceDpi / 96f;

    /// <summary>
    /// Shows the pause length in seconds with one decimal in the current culture; 15,000,000 ticks
    /// gives 1.5.
    /// </summary>
    private static string PauseText(RecordingTranscriptToken token) =>
        $"{token.Duration100Nanoseconds / 1e7:0.0} s";

    /// <summary>
    /// Greedy wrap: each token goes on the current line unless it would pass the right edge, in
    /// which case it starts a new line.
    /// </summary>
    private void EnsureLayout(Graphics graphics)
    {
        if (_layoutValid) return;
        _bounds.Clear();
        float padding = Dip(PaddingDip), gap = Dip(WordGapDip), lineGap = Dip(LineGapDip);
        // Keeps the usable width positive when the control is narrower than twice the padding.
        float right = Math.Max(padding + 1, ClientSize.Width - padding);
        float lineHeight = _font.GetHeight(graphics);
        float x = padding, y = padding;
        foreach (RecordingTranscriptToken token in _tokens)
        {
            // Pause chips are 10 DIP wider than their text, so the label does not touch the chip's
            // edges.
            SizeF size = token.IsPause
                ? graphics.MeasureString(PauseText(token), _pauseFont, PointF.Empty, StringFormat.GenericTypographic) + new SizeF(Dip(10), 0)
                : graphics.MeasureString(token.Text, _font, PointF.Empty, StringFormat.GenericTypographic);
            // The `x > padding` test puts a token wider than the line alone on its own line
            // instead of breaking lines forever.
            if (x > padding && x + size.Width > right)
            {
                x = padding;
                y += lineHeight + lineGap;
            }
            _bounds.Add(new RectangleF(x, y, size.Width, lineHeight));
            x += size.Width + gap;
        }
        // With no tokens this is two paddings plus one line height.
        _contentHeight = y + lineHeight + padding;
        _layoutValid = true;
        // Content may have shrunk since the last layout, so the old scroll is clamped to the new
        // range.
        _scroll = Math.Clamp(_scroll, 0, MaximumScroll);
    }

    /// <summary>
    /// For content 500.4 px tall in a 300 px client, this is 501 − 300 = 201.
    /// </summary>
    private int MaximumScroll => Math.Max(0, (int)Math.Ceiling(_contentHeight) - ClientSize.Height);

    private void EnsureVisible(int index)
    {
        if (index < 0 || !_layoutValid || index >= _bounds.Count || _dragging) return;
        RectangleF bounds = _bounds[index];
        // Scrolls up to align the word's top, or down to align its bottom; a word with bottom 420
        // in a 300 px client gives scroll 120.
        if (bounds.Top - _scroll < 0) _scroll = (int)bounds.Top;
        else if (bounds.Bottom - _scroll > ClientSize.Height) _scroll = (int)Math.Ceiling(bounds.Bottom - ClientSize.Height);
        _scroll = Math.Clamp(_scroll, 0, MaximumScroll);
    }

    /// <summary>
    /// Each rectangle grows by half the word and line gaps, so a point between two words still hits
    /// one of them; the first match in token order wins.
    /// </summary>
    private int HitTest(Point point)
    {
        PointF content = new(point.X, point.Y + _scroll);
        for (int index = 0; index < _bounds.Count; index++)
        {
            RectangleF bounds = _bounds[index];
            bounds.Inflate(Dip(WordGapDip) / 2, Dip(LineGapDip) / 2);
            if (bounds.Contains(content)) return index;
        }
        return -1;
    }

    private void ClearSelection()
    {
        _anchor = _selectionStart = _selectionEnd = -1;
    }

    /// <summary>
    /// Orders the ends, so dragging backwards gives the same range as dragging forwards.
    /// </summary>
    private void Select(int anchor, int index)
    {
        _selectionStart = Math.Min(anchor, index);
        _selectionEnd = Math.Max(anchor, index);
        Invalidate();
    }

    /// <summary>
    /// Also checks the range against the current token count.
    /// </summary>
    private bool HasSelection => _selectionStart >= 0 && _selectionEnd >= _selectionStart && _selectionEnd < _tokens.Length;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        graphics.Clear(BackColor);
        EnsureLayout(graphics);
        if (_tokens.Length == 0)
        {
            TextRenderer.DrawText(graphics, "No words yet. Generate or import subtitles first.", _font,
                ClientRectangle, _theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        // Computed once per paint rather than once per token.
        int playheadIndex = IndexAt(_playhead);
        using SolidBrush selectionBrush = new(Color.FromArgb(_theme.IsDark ? 90 : 60, _theme.Accent));
        using SolidBrush playheadBrush = new(Color.FromArgb(_theme.IsDark ? 70 : 45, _theme.Accent));
        using SolidBrush pauseBrush = new(Color.FromArgb(40, _theme.MutedText));
        using Pen strike = new(_theme.MutedText, Math.Max(1f, Dip(1f)));
        for (int index = 0; index < _tokens.Length; index++)
        {
            RectangleF bounds = _bounds[index];
            bounds.Offset(0, -_scroll);
            // Skips tokens scrolled outside the client area.
            if (bounds.Bottom < 0 || bounds.Top > ClientSize.Height) continue;
            RecordingTranscriptToken token = _tokens[index];
            bool cut = IsCut(token);
            // Widened by 2 DIP on each side, so highlights of neighbouring words nearly close the
            // 5 DIP gap.
            RectangleF back = RectangleF.Inflate(bounds, Dip(2), 0);
            // The selection highlight takes precedence over the playhead highlight.
            if (HasSelection && index >= _selectionStart && index <= _selectionEnd)
                graphics.FillRectangle(selectionBrush, back);
            else if (index == playheadIndex)
                graphics.FillRectangle(playheadBrush, back);

            if (token.IsPause)
            {
                // The chip is 2 DIP shorter at the top and at the bottom than the line.
                RectangleF chip = RectangleF.Inflate(bounds, 0, -Dip(2));
                graphics.FillRectangle(pauseBrush, chip);
                TextRenderer.DrawText(graphics, PauseText(token), _pauseFont, Rectangle.Round(chip),
                    _theme.MutedText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else
            {
                TextRenderer.DrawText(graphics, token.Text, _font, Point.Round(bounds.Location),
                    cut ? _theme.MutedText : _theme.Text, TextFormatFlags.NoPadding);
            }

            // The strike is drawn for cut pauses too, across the chip.
            if (cut)
            {
                float middle = bounds.Top + bounds.Height / 2;
                graphics.DrawLine(strike, bounds.Left, middle, bounds.Right, middle);
            }
        }

        if (Focused)
        {
            ControlPaint.DrawFocusRectangle(graphics, ClientRectangle);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Focus is taken on any button, so keys come here after any click.
        Focus();
        if (e.Button != MouseButtons.Left || !Enabled) return;
        int index = HitTest(e.Location);
        // A press on empty space clears the selection.
        if (index < 0)
        {
            ClearSelection();
            Invalidate();
            return;
        }
        // Shift+click extends from the existing anchor and counts as moved, so the release does
        // not seek.
        if ((ModifierKeys & Keys.Shift) != 0 && _anchor >= 0)
        {
            Select(_anchor, index);
            _dragMoved = true;
        }
        else
        {
            _anchor = index;
            Select(index, index);
            _dragMoved = false;
        }
        // Capture keeps moves and the release coming here when the pointer leaves the control.
        _dragging = true;
        Capture = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;
        int index = HitTest(e.Location);
        // Skips only when the pointer is over the anchor and the anchor alone is already selected.
        if (index >= 0 && (index != _selectionStart || index != _selectionEnd || index != _anchor))
        {
            // Once the pointer has left the anchor word, the gesture stays a drag even if it
            // returns.
            _dragMoved |= index != _anchor;
            Select(_anchor, index);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (!_dragging) return;
        _dragging = false;
        Capture = false;
        // A plain click seeks to the word and leaves it selected, ready for Delete.
        if (!_dragMoved && _anchor >= 0 && _anchor < _tokens.Length)
        {
            // The seek is raised on release, so a press that turns into a drag never seeks.
            SeekRequested?.Invoke(this, _tokens[_anchor].Start100Nanoseconds);
        }
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel event scrolls 40 DIP in the direction of its sign, whatever its magnitude.
        int next = Math.Clamp(_scroll - Math.Sign(e.Delta) * (int)Dip(WheelStepDip), 0, MaximumScroll);
        if (next == _scroll) return;
        _scroll = next;
        Invalidate();
    }

    /// <summary>
    /// Claims these keys so they reach `OnKeyDown` instead of moving focus or going to the form.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Left or Keys.Right or Keys.Delete or Keys.Back or Keys.Escape
        || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled) return;
        switch (e.KeyCode)
        {
            case Keys.Delete or Keys.Back when HasSelection:
                RaiseCut();
                e.Handled = true;
                break;
            case Keys.Escape when HasSelection:
                ClearSelection();
                Invalidate();
                e.Handled = true;
                break;
            // With no selection, `current` is -1, so Right gives 0 and Left gives -2, which is
            // clamped to 0; either arrow selects the first token.
            case Keys.Left or Keys.Right when _tokens.Length > 0:
                int current = _selectionEnd >= 0 ? (e.KeyCode == Keys.Left ? _selectionStart : _selectionEnd) : -1;
                int next = Math.Clamp(current + (e.KeyCode == Keys.Left ? -1 : 1), 0, _tokens.Length - 1);
                // Shift extends from the anchor; otherwise the moved-to token becomes the new
                // anchor.
                if (e.Shift && _anchor >= 0) Select(_anchor, next);
                else
                {
                    _anchor = next;
                    Select(next, next);
                }
                EnsureVisible(next);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Called only when `HasSelection` is true, so both indexes are in range.
    /// </summary>
    private void RaiseCut()
    {
        RecordingTranscriptToken first = _tokens[_selectionStart];
        RecordingTranscriptToken last = _tokens[_selectionEnd];
        long start = first.Start100Nanoseconds;
        // Keeps the span at least one tick long when the last token has zero length.
        long end = Math.Max(start + 1, last.End100NanosecondsExclusive);
        // Restore is asked for only when every selected token is cut; a mixed selection is cut.
        bool allCut = true;
        for (int index = _selectionStart; index <= _selectionEnd; index++)
        {
            allCut &= IsCut(_tokens[index]);
        }
        // Cleared before the event, so handlers see no selection.
        ClearSelection();
        Invalidate();
        CutRequested?.Invoke(this, new RecordingTranscriptRangeEventArgs(start, end, allCut));
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Only marks the layout stale; `ResizeRedraw` triggers the repaint that rebuilds it.
        _layoutValid = false;
    }

    protected override void OnDpiChangedAfterParent(EventArgs e)
    {
        base.OnDpiChangedAfterParent(e);
        // The DIP sizes and font heights change with DPI, so the rectangles are rebuilt.
        _layoutValid = false;
        Invalidate();
    }

    /// <summary>
    /// Repaints to draw or remove the focus rectangle.
    /// </summary>
    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The control owns both fonts, created in its constructor.
            _font.Dispose();
            _pauseFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
