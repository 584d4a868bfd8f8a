namespace GaldaVio.Windows;

/// <summary>
/// A vertical scroll container for one content control: the content keeps the host's width (less
/// the scrollbar gutter) and its own height, moves up as the host scrolls, and a themed
/// <see cref="EditorScrollThumb"/> shows and drives the offset. The wheel scrolls the host whenever
/// the pointer is over it, even when a child has focus.
/// </summary>
internal sealed class ModernScrollHost : Panel, IMessageFilter, IThemedControl
{
    private const int WmMouseWheel = 0x020A;
    private const int WheelStepDip = 48;
    private readonly Control _content;
    private readonly EditorScrollThumb _thumb = new();
    private int _contentHeight;
    private int _offset;
    private bool _filtering;

    public ModernScrollHost(Control content, int contentHeight, EditorThemePalette theme)
    {
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _contentHeight = Math.Max(0, contentHeight);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        _content.Dock = DockStyle.None;
        Controls.Add(_content);
        Controls.Add(_thumb);
        _thumb.BringToFront();
        _thumb.ScrollRequested += ScrollTo;
        ApplyTheme(theme);
    }

    /// <summary>Reads the content's current height; when unset the height passed at creation is kept.</summary>
    public Func<int>? ContentHeightProvider { get; set; }

    public int ScrollOffset => _offset;

    private int Gutter => Math.Max(12, (int)Math.Round(14.0 * DeviceDpi / 96.0));

    private int MaximumOffset => Math.Max(0, _contentHeight - ClientSize.Height);

    public void ApplyTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _thumb.ApplyTheme(theme);
        Invalidate(true);
    }

    /// <summary>Asks the provider for the content height again and refits the scroll range.</summary>
    public void RefreshContentHeight()
    {
        if (ContentHeightProvider is { } provider) _contentHeight = Math.Max(0, provider());
        Arrange();
    }

    /// <summary>Scrolls so the content's given y lies at the top, clamped to the range.</summary>
    public void ScrollTo(int offset)
    {
        int clamped = Math.Clamp(offset, 0, MaximumOffset);
        if (clamped == _offset) return;
        _offset = clamped;
        Arrange();
    }

    protected override void OnLayout(LayoutEventArgs eventArgs)
    {
        base.OnLayout(eventArgs);
        if (ContentHeightProvider is { } provider) _contentHeight = Math.Max(0, provider());
        Arrange();
    }

    private void Arrange()
    {
        _offset = Math.Clamp(_offset, 0, MaximumOffset);
        bool scrolls = MaximumOffset > 0;
        int gutter = scrolls ? Gutter : 0;
        int width = Math.Max(0, ClientSize.Width - gutter);
        _content.SetBounds(0, -_offset, width, Math.Max(_contentHeight, ClientSize.Height));
        _thumb.Visible = scrolls;
        _thumb.SetBounds(ClientSize.Width - Gutter, 0, Gutter, ClientSize.Height);
        _thumb.UpdateRange(_offset, MaximumOffset, ClientSize.Height);
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        if (_filtering) return;
        Application.AddMessageFilter(this);
        _filtering = true;
    }

    protected override void OnHandleDestroyed(EventArgs eventArgs)
    {
        if (_filtering)
        {
            Application.RemoveMessageFilter(this);
            _filtering = false;
        }
        base.OnHandleDestroyed(eventArgs);
    }

    public bool PreFilterMessage(ref Message message)
    {
        if (message.Msg != WmMouseWheel || !Visible || MaximumOffset == 0 || IsDisposed) return false;
        Point cursor = PointToClient(Cursor.Position);
        if (!ClientRectangle.Contains(cursor)) return false;
        // A wheel message aimed at another window, such as a dialog over this area, is passed on.
        if (FromChildHandle(message.HWnd)?.TopLevelControl != TopLevelControl) return false;
        // A nested scroll host under the pointer scrolls first.
        if (GetChildAtPoint(cursor) is { } child && ContainsScrollHostAt(child, cursor)) return false;
        int delta = unchecked((short)((long)message.WParam >> 16));
        int step = (int)Math.Round(WheelStepDip * DeviceDpi / 96.0 * Math.Abs(delta) / 120.0);
        ScrollTo(_offset - Math.Sign(delta) * Math.Max(1, step));
        return true;
    }

    private bool ContainsScrollHostAt(Control child, Point hostPoint)
    {
        Point point = child.PointToClient(PointToScreen(hostPoint));
        for (Control? current = child.GetChildAtPoint(point); current is not null; current = current.GetChildAtPoint(point))
        {
            if (current is ModernScrollHost { Visible: true } nested && nested.MaximumOffset > 0) return true;
            point = current.PointToClient(child.PointToScreen(point));
            child = current;
        }
        return false;
    }
}
