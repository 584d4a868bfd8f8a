using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// The export card's content: a title, a detail line, a progress bar while the export runs, and
/// the actions the state allows (Cancel while running; Open and Show in folder when done; Retry
/// after a failure; a close mark once the export has ended). The explanation, such as the full
/// error or the exported path, shows as the card's tooltip.
/// </summary>
internal sealed class StudioExportCardView : Control
{
    private const int PaddingDip = 12;
    private const int ProgressHeightDip = 3;

    private readonly ToolTip _toolTip = new() { InitialDelay = 400, ShowAlways = true };
    private readonly List<(string Label, Action Raise, Rectangle Bounds)> _actions = new();
    private EditorThemePalette _theme;
    private readonly Font _titleFont;
    private readonly Font _detailFont;
    private StudioExportCardState _state;
    private string _title = string.Empty;
    private string _detail = string.Empty;
    private float? _progress;
    private string? _explanation;
    private int _hoverAction = -1;

    public StudioExportCardView(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        _theme = theme;
        _titleFont = AppTypography.Create(10f, UiFontWeight.SemiBold);
        _detailFont = AppTypography.Create(9f);
        BackColor = theme.Card;
        TabStop = true;
        AccessibleRole = AccessibleRole.Alert;
    }

    public event EventHandler? CancelRequested;
    public event EventHandler? OpenRequested;
    public event EventHandler? ShowInFolderRequested;
    public event EventHandler? RetryRequested;
    public event EventHandler? DismissRequested;

    public void SetContent(StudioExportCardState state, string title, string detail, float? progress, string? explanation)
    {
        _state = state;
        _title = title ?? string.Empty;
        _detail = detail ?? string.Empty;
        _progress = progress is { } value ? Math.Clamp(value, 0f, 1f) : null;
        _explanation = string.IsNullOrWhiteSpace(explanation) ? null : explanation;
        AccessibleName = _title;
        AccessibleDescription = _explanation is null ? _detail : _detail + ". " + _explanation;
        _toolTip.SetToolTip(this, _explanation ?? string.Empty);
        _hoverAction = -1;
        LayoutActions();
        Invalidate();
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _theme = theme;
        BackColor = theme.Card;
        Invalidate();
    }

    private int Px(float dip) => (int)Math.Round(dip * DeviceDpi / 96f);

    private void LayoutActions()
    {
        _actions.Clear();
        List<(string Label, Action Raise)> actions = _state switch
        {
            StudioExportCardState.Running => [("Cancel", () => CancelRequested?.Invoke(this, EventArgs.Empty))],
            StudioExportCardState.Done =>
            [
                ("Open", () => OpenRequested?.Invoke(this, EventArgs.Empty)),
                ("Show in folder", () => ShowInFolderRequested?.Invoke(this, EventArgs.Empty)),
                ("✕", () => DismissRequested?.Invoke(this, EventArgs.Empty)),
            ],
            StudioExportCardState.Failed =>
            [
                ("Retry", () => RetryRequested?.Invoke(this, EventArgs.Empty)),
                ("✕", () => DismissRequested?.Invoke(this, EventArgs.Empty)),
            ],
            StudioExportCardState.Cancelled => [("✕", () => DismissRequested?.Invoke(this, EventArgs.Empty))],
            _ => [],
        };

        int right = ClientSize.Width - Px(PaddingDip);
        int height = Px(28);
        int top = (ClientSize.Height - height) / 2;
        for (int index = actions.Count - 1; index >= 0; index--)
        {
            int width = TextRenderer.MeasureText(actions[index].Label, _detailFont).Width + Px(16);
            right -= width;
            _actions.Insert(0, (actions[index].Label, actions[index].Raise, new Rectangle(right, top, width, height)));
            right -= Px(4);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.Clear(_theme.Card);
        using (Pen border = new(_theme.Border))
        {
            graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        int padding = Px(PaddingDip);
        int textRight = _actions.Count > 0 ? _actions[0].Bounds.Left - Px(8) : ClientSize.Width - padding;
        Color titleColor = _state == StudioExportCardState.Failed ? _theme.DangerColor : _theme.Text;
        int lineHeight = (ClientSize.Height - 2 * padding) / 2;
        Rectangle titleBounds = new(padding, padding, Math.Max(0, textRight - padding), lineHeight);
        Rectangle detailBounds = new(padding, padding + lineHeight, Math.Max(0, textRight - padding), lineHeight);
        TextRenderer.DrawText(graphics, _title, _titleFont, titleBounds, titleColor,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(graphics, _detail, _detailFont, detailBounds, _theme.MutedText,
            TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        for (int index = 0; index < _actions.Count; index++)
        {
            Rectangle bounds = _actions[index].Bounds;
            bool primary = index == 0 && _actions[index].Label != "✕";
            Color fill = primary ? _theme.Accent : index == _hoverAction ? _theme.ButtonHover : _theme.Button;
            if (index == _hoverAction && primary) fill = _theme.AccentHover;
            using SolidBrush brush = new(fill);
            graphics.FillRectangle(brush, bounds);
            TextRenderer.DrawText(graphics, _actions[index].Label, _detailFont, bounds, primary ? _theme.AccentText : _theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        if (_progress is { } progress && _state == StudioExportCardState.Running)
        {
            int barHeight = Math.Max(2, Px(ProgressHeightDip));
            int top = ClientSize.Height - barHeight;
            using SolidBrush track = new(_theme.Input);
            using SolidBrush bar = new(_theme.Accent);
            graphics.FillRectangle(track, 0, top, ClientSize.Width, barHeight);
            graphics.FillRectangle(bar, 0, top, (int)Math.Round(ClientSize.Width * progress), barHeight);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        int hover = _actions.FindIndex(action => action.Bounds.Contains(e.Location));
        if (hover == _hoverAction) return;
        _hoverAction = hover;
        Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hoverAction < 0) return;
        _hoverAction = -1;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        int index = _actions.FindIndex(action => action.Bounds.Contains(e.Location));
        if (index >= 0) _actions[index].Raise();
    }

    protected override bool IsInputKey(Keys keyData) =>
        (keyData & Keys.KeyCode) is Keys.Escape or Keys.Enter || base.IsInputKey(keyData);

    /// <summary>Enter runs the first action; Escape cancels a running export or closes the card.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Enter && _actions.Count > 0)
        {
            _actions[0].Raise();
            e.Handled = true;
        }
        else if (e.KeyCode == Keys.Escape)
        {
            if (_state == StudioExportCardState.Running) CancelRequested?.Invoke(this, EventArgs.Empty);
            else if (_state != StudioExportCardState.Cancelling) DismissRequested?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        LayoutActions();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _toolTip.Dispose();
            _titleFont.Dispose();
            _detailFont.Dispose();
        }
        base.Dispose(disposing);
    }
}
