/*
 * A borderless, topmost popup that lets the user pick one of three frame rates and one of three
 * quality presets. After each left click it raises Changed with both current values. ShowAbove
 * must run first: it positions the window and fills the choice list that painting, hit testing and
 * the hover fade all read. The popup closes on Escape or when it loses activation. A small
 * event-args type carries a cue id, its text and a caret position.
 */
using GaldaVio.Core;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

internal sealed class RecordingStartSettingsPopup : Form
{
    private readonly Color _surface;
    private readonly Color _ink;
    private readonly Color _mutedInk;
    private readonly Color _hoverFill;
    private readonly Color _accent;
    private readonly Color _accentText;
    private readonly int[] _frameRates;
    /// <summary>
    /// Filled in pairs by ShowAbove, so frame-rate ints sit at even indices and quality presets at
    /// odd ones. The boxed value's runtime type tells which row an entry belongs to. It stays empty
    /// until ShowAbove runs, so earlier paints or hit tests find nothing.
    /// </summary>
    private readonly List<(object Value, RectangleF Bounds)> _choices = new();
    private readonly HoverHighlight _hoverFade;
    private int _frameRate;
    private RecordingQualityPreset _quality;
    /// <summary>
    /// Holds a boxed value, so changes are detected with Equals rather than reference comparison.
    /// </summary>
    private object? _hover;

    public RecordingStartSettingsPopup(EditorThemePalette theme, Color surface, Color ink, Color mutedInk, Color hoverFill, int frameRate, RecordingQualityPreset quality, int[] frameRates)
    {
        _surface = surface;
        _ink = ink;
        _mutedInk = mutedInk;
        _hoverFill = hoverFill;
        _accent = theme.Accent;
        _accentText = theme.AccentText;
        _frameRate = frameRate;
        _quality = quality;
        _frameRates = frameRates;
        // Maps a fade index to that choice's bounds, rounded outward and grown by one pixel. It
        // returns Empty for -1 or any index outside the list.
        _hoverFade = new HoverHighlight(this, 20F,
            index => index >= 0 && index < _choices.Count
                ? Rectangle.Inflate(Rectangle.Ceiling(_choices[index].Bounds), 1, 1)
                : Rectangle.Empty);
        Text = "Recording settings";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        DoubleBuffered = true;
        BackColor = surface;
        Font = AppTypography.Create(9F, UiFontWeight.Regular, GraphicsUnit.Pixel, UiFontRole.Body);
    }

    public event Action<int, RecordingQualityPreset>? Changed;

    protected override CreateParams CreateParams
    {
        get
        {
            var parameters = base.CreateParams;
            parameters.ClassStyle |= 0x00020000;
            parameters.ExStyle |= 0x00000080;
            return parameters;
        }
    }

    private float DpiScale => DeviceDpi / 96f;

    public void ShowAbove(Form owner, Rectangle anchor)
    {
        Owner = owner;
        // The handle must exist before Handle is passed to DwmSetWindowAttribute below.
        CreateHandle();
        var scale = DpiScale;
        var round = 2;
        NativeMethods.DwmSetWindowAttribute(Handle, 33, ref round, sizeof(int));
        var width = (int)Math.Round(272 * scale);
        var height = (int)Math.Round(136 * scale);
        _choices.Clear();
        // At scale 1: (272 - 32) / 3 = 80. Buttons start at x = 16, 96 and 176 and are 76 wide,
        // which leaves 4-pixel gaps.
        var itemWidth = (width - 32 * scale) / 3F;
        for (var index = 0; index < 3; index++)
        {
            // Reads _frameRates[0..2], so the array passed in needs at least three entries. Index
            // 0, 1 and 2 are cast directly to presets for the second row.
            _choices.Add((_frameRates[index], new RectangleF(16 * scale + index * itemWidth, 36 * scale, itemWidth - 4 * scale, 30 * scale)));
            _choices.Add(((RecordingQualityPreset)index, new RectangleF(16 * scale + index * itemWidth, 96 * scale, itemWidth - 4 * scale, 30 * scale)));
        }
        // Places the popup above the anchor with a 14-pixel scaled gap. At scale 1 with anchor.Top
        // = 500, the top is 500 - 136 - 14 = 350.
        Bounds = new Rectangle(anchor.Left, anchor.Top - height - (int)Math.Round(14 * scale), width, height);
        Show(owner);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        MotionTransitions.PrepareOpen(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        PopupMotion.PopIn(this);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Close is queued with BeginInvoke instead of being called inside the deactivation
        // handler.
        BeginInvoke(Close);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.KeyCode == Keys.Escape)
        {
            Close();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var scale = DpiScale;
        graphics.Clear(_surface);
        using (var pen = new Pen(Color.FromArgb(36, _hoverFill), 1))
        {
            graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        using var labelFont = AppTypography.Create(8.25F, UiFontWeight.SemiBold, GraphicsUnit.Pixel, UiFontRole.Body);
        AppTypography.DrawText(graphics, "Frame rate", labelFont, new Rectangle((int)(16 * scale), (int)(10 * scale), Width, (int)(20 * scale)), _mutedInk, StringAlignment.Near, StringAlignment.Center, false, true);
        AppTypography.DrawText(graphics, "Quality", labelFont, new Rectangle((int)(16 * scale), (int)(70 * scale), Width, (int)(20 * scale)), _mutedInk, StringAlignment.Near, StringAlignment.Center, false, true);
        for (var index = 0; index < _choices.Count; index++)
        {
            var (value, bounds) = _choices[index];
            // Frame-rate entries are compared with _frameRate, and every other entry with
            // _quality, so exactly one choice per row can be drawn as selected.
            var selected = value is int fps ? fps == _frameRate : (RecordingQualityPreset)value == _quality;
            // The alpha starts at 14 and grows with the fade level; a level of 1 gives 28. A
            // selected choice uses the accent fill instead.
            var hoverFill = Color.FromArgb((int)Math.Round(14 + 14 * _hoverFade.Level(index)), _hoverFill);
            using (var path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, 8 * scale))
            using (var fill = new SolidBrush(selected ? _accent : hoverFill))
            {
                graphics.FillPath(fill, path);
            }
            // Quality buttons show the enum member name produced by ToString.
            var text = value is int rate ? $"{rate} fps" : value.ToString()!;
            AppTypography.DrawText(graphics, text, Font, Rectangle.Round(bounds), selected ? _accentText : _ink, StringAlignment.Center, StringAlignment.Center, false, true);
        }
    }

    private object? HitTest(Point point)
    {
        // The first rectangle containing the point wins. Points in the gaps or labels return null.
        foreach (var (value, bounds) in _choices)
        {
            if (bounds.Contains(point))
            {
                return value;
            }
        }
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var hover = HitTest(e.Location);
        // Only reacts when the hovered choice changes, so the cursor and fade are not reset on
        // every mouse move.
        if (!Equals(hover, _hover))
        {
            _hover = hover;
            Cursor = hover is null ? Cursors.Default : Cursors.Hand;
            // FindIndex uses Equals because the boxed ints must match by value.
            _hoverFade.Set(hover is null ? -1 : _choices.FindIndex(choice => Equals(choice.Value, hover)));
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = null;
        _hoverFade.Set(-1);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Ignores other buttons and clicks that land outside every choice.
        if (e.Button != MouseButtons.Left || HitTest(e.Location) is not { } value)
        {
            return;
        }
        if (value is int fps)
        {
            _frameRate = fps;
        }
        else
        {
            _quality = (RecordingQualityPreset)value;
        }
        // Listeners always receive both values, even though one click changes only one. The popup
        // stays open, and Invalidate redraws the new selection.
        Changed?.Invoke(_frameRate, _quality);
        Invalidate();
    }
}

/// <summary>
/// Carries the id of the cue being edited, its text and the caret position.
/// </summary>
internal sealed class RecordingSubtitleCueEditEventArgs : EventArgs
{
    public RecordingSubtitleCueEditEventArgs(Guid cueId, string text, int caret)
    {
        CueId = cueId;
        Text = text;
        Caret = caret;
    }

    public Guid CueId { get; }
    public string Text { get; }
    public int Caret { get; }
}
