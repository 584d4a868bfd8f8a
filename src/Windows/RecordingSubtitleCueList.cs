using System.Drawing;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// The subtitle cues as rows of start time and text. A click selects a cue; a double-click, or
/// BeginEdit, opens the row's text in an edit box. While editing, Enter with the caret inside the
/// text asks to split the cue there, Backspace at the very start asks to merge it into the cue
/// before, and Enter at either end, Escape or leaving the box ends the edit.
/// </summary>
internal sealed class RecordingSubtitleCueList : Control, IThemedControl
{
    private const int RowHeightDip = 30;
    private const int TimeColumnDip = 64;
    private const int PaddingDip = 8;

    private readonly TextBox _editor;
    private IReadOnlyList<RecordingSubtitleCue> _cues = Array.Empty<RecordingSubtitleCue>();
    /// <summary>
    /// TimeSpan ticks are 100 ns, the same unit as Start100Nanoseconds. This format is used until
    /// SetCues supplies another.
    /// </summary>
    private Func<long, string> _formatTime = time => TimeSpan.FromTicks(time).ToString(@"m\:ss\.f");
    private EditorThemePalette _theme = EditorThemePalette.Light;
    private Guid? _selectedCueId;
    private Guid? _activeCueId;
    private Guid? _editingCueId;
    private bool _settingEditorText;
    private int _hoverIndex = -1;
    private int _scroll;
    private Font _font;

    public RecordingSubtitleCueList()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Subtitle cues";
        _font = AppTypography.Create(9.5f);
        _editor = new TextBox
        {
            BorderStyle = BorderStyle.None,
            Visible = false,
            Font = _font,
            AccessibleName = "Subtitle text",
        };
        _editor.TextChanged += (_, _) => OnEditorTextChanged();
        _editor.KeyDown += OnEditorKeyDown;
        _editor.LostFocus += (_, _) => EndEdit();
        Controls.Add(_editor);
    }

    public event EventHandler<RecordingSubtitleCueListEventArgs>? CueClicked;
    public event EventHandler<RecordingSubtitleCueListEventArgs>? EditStarted;
    public event EventHandler<RecordingSubtitleCueListEventArgs>? EditTextChanged;
    public event EventHandler<RecordingSubtitleCueListEventArgs>? EditEnded;
    public event EventHandler<RecordingSubtitleCueListEventArgs>? SplitRequested;
    public event EventHandler<RecordingSubtitleCueListEventArgs>? MergeWithPreviousRequested;

    public Guid? SelectedCueId
    {
        get => _selectedCueId;
        set
        {
            if (_selectedCueId == value) return;
            _selectedCueId = value;
            EnsureVisible(IndexOf(value));
            Invalidate();
        }
    }

    /// <summary>The cue under the playhead, marked with an accent bar.</summary>
    public Guid? ActiveCueId
    {
        get => _activeCueId;
        set
        {
            if (_activeCueId == value) return;
            _activeCueId = value;
            // While a cue is being edited, the playhead does not scroll the list, so the open box
            // is not carried away from the caret.
            if (_editingCueId is null) EnsureVisible(IndexOf(value));
            Invalidate();
        }
    }

    public static string NormalizeCueText(string? text) => RecordingSubtitleTrack.NormalizeCueText(text);

    /// <summary>
    /// Replaces the rows. An open edit stays open while its cue is still there, so a refresh caused
    /// by the typing itself does not close the box.
    /// </summary>
    public void SetCues(IReadOnlyList<RecordingSubtitleCue> cues, Func<long, string> formatTime)
    {
        ArgumentNullException.ThrowIfNull(cues);
        ArgumentNullException.ThrowIfNull(formatTime);
        _cues = cues;
        _formatTime = formatTime;
        // A cue that is no longer present has its box closed without raising EditEnded.
        if (_editingCueId is { } editing && IndexOf(editing) < 0)
        {
            CloseEditor();
        }
        // A shorter list can lower MaximumScroll, so the old offset is clamped again.
        _scroll = Math.Clamp(_scroll, 0, MaximumScroll);
        PlaceEditor();
        Invalidate();
    }

    /// <summary>
    /// Opens the cue's text for editing, with the caret at <paramref name="caret"/>, at the end,
    /// or with the whole text selected.
    /// </summary>
    public void BeginEdit(Guid id, int? caret = null, bool startAtEnd = false)
    {
        int index = IndexOf(id);
        if (index < 0 || !Enabled) return;
        if (_editingCueId != id)
        {
            // The previous edit, if any, ends first, so its EditEnded carries its own text before
            // EditStarted fires for the new cue.
            EndEdit();
            _editingCueId = id;
            _selectedCueId = id;
            // This flag stops OnEditorTextChanged from reporting the cue's own text as an edit
            // while it is loaded into the box.
            _settingEditorText = true;
            _editor.Text = _cues[index].Text;
            _settingEditorText = false;
            EditStarted?.Invoke(this, Args(index));
        }
        EnsureVisible(index);
        PlaceEditor();
        _editor.Visible = true;
        _editor.Focus();
        // A caret past the end of the text is clamped to the text length.
        if (caret is { } at) _editor.Select(Math.Clamp(at, 0, _editor.TextLength), 0);
        else if (startAtEnd) _editor.Select(_editor.TextLength, 0);
        else _editor.SelectAll();
        Invalidate();
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        BackColor = theme.Input;
        ForeColor = theme.Text;
        _editor.BackColor = theme.Card;
        _editor.ForeColor = theme.Text;
        Invalidate();
    }

    /// <summary>
    /// Sizes are in 96-DPI units. For example, 30 dip at 144 DPI is 45 px.
    /// </summary>
    private int RowHeight => (int)Math.Round(RowHeightDip * DeviceDpi / 96f);
    private int Px(int dip) => (int)Math.Round(dip * DeviceDpi / 96f);
    /// <summary>
    /// For example, 10 rows of 30 px in a 200 px client give 100. When every row fits, this is 0.
    /// </summary>
    private int MaximumScroll => Math.Max(0, _cues.Count * RowHeight - ClientSize.Height);

    private int IndexOf(Guid? id)
    {
        if (id is not { } value) return -1;
        for (int index = 0; index < _cues.Count; index++)
        {
            if (_cues[index].Id == value) return index;
        }
        return -1;
    }

    private Rectangle RowBounds(int index) => new(0, index * RowHeight - _scroll, ClientSize.Width, RowHeight);

    private int RowAt(Point point)
    {
        if (point.Y < 0 || point.Y >= ClientSize.Height) return -1;
        // Math.Max guards against dividing by zero if the row height rounds to 0.
        int index = (point.Y + _scroll) / Math.Max(1, RowHeight);
        return index < _cues.Count ? index : -1;
    }

    private void EnsureVisible(int index)
    {
        if (index < 0) return;
        Rectangle row = RowBounds(index);
        if (row.Top < 0) _scroll += row.Top;
        else if (row.Bottom > ClientSize.Height) _scroll += row.Bottom - ClientSize.Height;
        _scroll = Math.Clamp(_scroll, 0, MaximumScroll);
        PlaceEditor();
    }

    private RecordingSubtitleCueListEventArgs Args(int index)
    {
        RecordingSubtitleCue cue = _cues[index];
        bool editing = _editingCueId == cue.Id;
        // While a cue is being edited, the text and caret come from the box. Otherwise the caret
        // is reported at the end of the cue text.
        return new RecordingSubtitleCueListEventArgs(
            cue.Id,
            cue.Start100Nanoseconds,
            editing ? _editor.Text : cue.Text,
            editing ? _editor.SelectionStart : cue.Text.Length);
    }

    private void PlaceEditor()
    {
        int index = IndexOf(_editingCueId);
        if (index < 0) return;
        Rectangle row = RowBounds(index);
        int left = Px(PaddingDip + TimeColumnDip);
        int height = _editor.PreferredHeight;
        // The box is centred vertically in the row and kept at least 10 px wide, so a narrow
        // control never gets a negative width.
        _editor.SetBounds(left, row.Top + (row.Height - height) / 2, Math.Max(10, row.Width - left - Px(PaddingDip)), height);
    }

    private void OnEditorTextChanged()
    {
        int index = IndexOf(_editingCueId);
        if (_settingEditorText || index < 0) return;
        EditTextChanged?.Invoke(this, Args(index));
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        int index = IndexOf(_editingCueId);
        if (index < 0) return;
        int caret = _editor.SelectionStart;
        switch (e.KeyCode)
        {
            // A split needs the caret strictly inside the text with nothing selected. Enter at
            // position 0 or at the end falls through to the next case and ends the edit instead.
            case Keys.Enter when caret > 0 && caret < _editor.TextLength && _editor.SelectionLength == 0:
                e.SuppressKeyPress = true;
                SplitRequested?.Invoke(this, Args(index));
                break;
            case Keys.Enter:
            case Keys.Escape:
                e.SuppressKeyPress = true;
                EndEdit();
                // EndEdit has already cleared _editingCueId, so the LostFocus this causes finds no
                // open edit and returns at once.
                Focus();
                break;
            // This only applies with no selection and when a cue exists before this one. Otherwise
            // Backspace reaches the box as a normal deletion.
            case Keys.Back when caret == 0 && _editor.SelectionLength == 0 && index > 0:
                e.SuppressKeyPress = true;
                MergeWithPreviousRequested?.Invoke(this, Args(index));
                break;
        }
    }

    /// <summary>Closes the edit box, if one is open, and reports the final text.</summary>
    private void EndEdit()
    {
        // Args is built before CloseEditor because it only reads the box's text and caret while
        // _editingCueId still matches. If the cue has left the list, the box closes without
        // raising EditEnded.
        int index = IndexOf(_editingCueId);
        if (_editingCueId is null) return;
        RecordingSubtitleCueListEventArgs? args = index >= 0 ? Args(index) : null;
        CloseEditor();
        if (args is not null) EditEnded?.Invoke(this, args);
        Invalidate();
    }

    private void CloseEditor()
    {
        _editingCueId = null;
        _editor.Visible = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.Clear(BackColor);
        if (_cues.Count == 0)
        {
            TextRenderer.DrawText(graphics, "No subtitles yet.", _font, ClientRectangle, _theme.MutedText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // For example, with a scroll of 75 and 30 px rows, painting starts at row 2.
        int first = Math.Max(0, _scroll / Math.Max(1, RowHeight));
        using SolidBrush selected = new(Color.FromArgb(_theme.IsDark ? 70 : 45, _theme.Accent));
        using SolidBrush hover = new(Color.FromArgb(24, _theme.Text));
        using SolidBrush active = new(_theme.Accent);
        using Pen divider = new(_theme.Divider);
        for (int index = first; index < _cues.Count; index++)
        {
            Rectangle row = RowBounds(index);
            // Rows below the client area are not painted.
            if (row.Top >= ClientSize.Height) break;
            RecordingSubtitleCue cue = _cues[index];
            // A selected row is filled with the selection colour, which takes precedence over the
            // hover fill.
            if (cue.Id == _selectedCueId) graphics.FillRectangle(selected, row);
            else if (index == _hoverIndex && Enabled) graphics.FillRectangle(hover, row);
            if (cue.Id == _activeCueId) graphics.FillRectangle(active, row.Left, row.Top + Px(4), Px(3), row.Height - Px(8));

            Rectangle time = new(row.Left + Px(PaddingDip), row.Top, Px(TimeColumnDip), row.Height);
            TextRenderer.DrawText(graphics, _formatTime(cue.Start100Nanoseconds), _font, time, _theme.MutedText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            // The row being edited skips its text, because the edit box is drawn over that area.
            if (cue.Id != _editingCueId)
            {
                Rectangle text = new(time.Right, row.Top, Math.Max(0, row.Right - time.Right - Px(PaddingDip)), row.Height);
                // Line breaks are drawn as spaces so each cue stays on a single row.
                TextRenderer.DrawText(graphics, cue.Text.Replace('\n', ' '), _font, text, Enabled ? _theme.Text : _theme.MutedText,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            }
            graphics.DrawLine(divider, row.Left + Px(PaddingDip), row.Bottom - 1, row.Right - Px(PaddingDip), row.Bottom - 1);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || !Enabled) return;
        int index = RowAt(e.Location);
        if (index < 0) return;
        // Pressing a different row ends the open edit first, so EditEnded comes before CueClicked.
        if (_editingCueId != _cues[index].Id) EndEdit();
        Focus();
        _selectedCueId = _cues[index].Id;
        Invalidate();
        CueClicked?.Invoke(this, Args(index));
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        int index = RowAt(e.Location);
        if (index >= 0) BeginEdit(_cues[index].Id, startAtEnd: true);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int index = RowAt(e.Location);
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverIndex = -1;
        Invalidate();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each wheel event moves exactly one row, whatever the size of Delta.
        int next = Math.Clamp(_scroll - Math.Sign(e.Delta) * RowHeight, 0, MaximumScroll);
        if (next == _scroll) return;
        _scroll = next;
        PlaceEditor();
        Invalidate();
    }

    /// <summary>
    /// This lets the arrow keys and Enter reach OnKeyDown instead of being used for dialog
    /// navigation.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Enter || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!Enabled || _cues.Count == 0) return;
        int index = IndexOf(_selectedCueId);
        switch (e.KeyCode)
        {
            case Keys.Up or Keys.Down:
                // With nothing selected the index is -1, so Up (-2, clamped) and Down (0) both
                // select the first row.
                int next = Math.Clamp(index + (e.KeyCode == Keys.Up ? -1 : 1), 0, _cues.Count - 1);
                _selectedCueId = _cues[next].Id;
                EnsureVisible(next);
                Invalidate();
                CueClicked?.Invoke(this, Args(next));
                e.Handled = true;
                break;
            // Enter and F2 only open an edit when a cue is selected.
            case Keys.Enter or Keys.F2 when index >= 0:
                BeginEdit(_cues[index].Id, startAtEnd: true);
                e.Handled = true;
                break;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _scroll = Math.Clamp(_scroll, 0, MaximumScroll);
        PlaceEditor();
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Disabling the control ends the edit and reports the text typed so far.
        if (!Enabled) EndEdit();
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The edit box also uses this font. The font is disposed here because this control
            // created it.
            _font.Dispose();
        }
        base.Dispose(disposing);
    }
}
