/*
 * Scrolls a FlowLayoutPanel by setting its Top to minus the offset, with an EditorScrollThumb in a
 * right-hand gutter in place of native scrolling. ArrangeContent fits the content to the available
 * width and takes its height from measurement or from an externally supplied virtual height. From
 * that it derives the maximum offset and shows the thumb only when content is taller than the
 * viewport. SetOffset clamps and applies offsets and raises ViewportChanged. The _arranging and
 * _scrolling flags stop re-entry while these steps trigger the content's own layout, and bursts of
 * content layout collapse into one posted arrange. An application-wide message filter turns mouse
 * wheel input over the panel into scrolling, and focused descendants are scrolled into view.
 */
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace GaldaVio.Windows;

internal sealed class EditorScrollViewport : WinForms.Panel, WinForms.IMessageFilter, IThemedControl
{
    readonly WinForms.FlowLayoutPanel _content;
    readonly EditorScrollThumb _scrollbar;
    /// <summary>
    /// When set, every child of the content is widened to the content width minus padding and
    /// margins.
    /// </summary>
    readonly bool _stretchChildren;
    /// <summary>
    /// When false, the gutter is taken from the content width only while the content actually
    /// overflows.
    /// </summary>
    readonly bool _reserveScrollbarGutterWhenHidden;
    int _offset;
    int _maximum;
    bool _arranging;
    bool _filterInstalled;
    bool _scrolling;
    /// <summary>
    /// Set while an ArrangeContent call is posted and not yet run, so repeated content layouts post
    /// only one.
    /// </summary>
    bool _layoutQueued;
    int? _virtualContentHeight;
    /// <summary>
    /// Records whether the last arrange narrowed the content to make room for the scrollbar, so the
    /// next pass starts at that width.
    /// </summary>
    bool _scrollbarWidthUsed;
    (int Full, int Viewport)? _fullWidthRejected;
    public int ScrollOffset => _offset;
    public event Action? ViewportChanged;

    /// <summary>
    /// Setting the same height again does nothing. Because the parameter is a non-nullable int,
    /// once set, the value cannot be cleared through this method.
    /// </summary>
    public void SetVirtualContentHeight(int height)
    {
        if (_virtualContentHeight == height)
        {
            return;
        }
        _virtualContentHeight = height;
        ArrangeContent();
    }

    /// <summary>
    /// The content is made fixed-size, non-scrolling and non-wrapping, so this panel alone decides
    /// its width, height and position.
    /// </summary>
    public EditorScrollViewport(WinForms.FlowLayoutPanel content, bool stretchChildren = true, bool reserveScrollbarGutterWhenHidden = true)
    {
        DoubleBuffered = true;
        TabStop = false;
        Margin = WinForms.Padding.Empty;
        _content = content;
        _stretchChildren = stretchChildren;
        _reserveScrollbarGutterWhenHidden = reserveScrollbarGutterWhenHidden;
        _content.Dock = WinForms.DockStyle.None;
        _content.AutoScroll = false;
        _content.AutoSize = false;
        _content.WrapContents = false;
        _content.Margin = WinForms.Padding.Empty;
        _scrollbar = new EditorScrollThumb
        {
            TabStop = true,
            AccessibleName = "Scroll properties",
        };
        _scrollbar.ScrollRequested += SetOffset;
        Controls.Add(_content);
        Controls.Add(_scrollbar);
        _content.Layout += ContentLayout;
        // Focus tracking covers the content, all its current descendants, and any added later
        // through ControlAdded.
        ObserveFocus(_content);
    }

    public void ApplyTheme(EditorThemePalette theme)
    {
        BackColor = theme.PanelBottom;
        _content.BackColor = BackColor;
        _scrollbar.ApplyTheme(theme);
    }

    protected override void OnHandleCreated(EventArgs eventArgs)
    {
        base.OnHandleCreated(eventArgs);
        if (_filterInstalled)
        {
            return;
        }
        // The flag keeps repeated handle creation from adding this filter twice. OnHandleDestroyed
        // clears it, so a recreated handle installs the filter again.
        WinForms.Application.AddMessageFilter(this);
        _filterInstalled = true;
    }

    protected override void OnHandleDestroyed(EventArgs eventArgs)
    {
        if (_filterInstalled)
        {
            WinForms.Application.RemoveMessageFilter(this);
        }
        _filterInstalled = false;
        base.OnHandleDestroyed(eventArgs);
    }

    protected override void OnLayout(WinForms.LayoutEventArgs eventArgs)
    {
        base.OnLayout(eventArgs);
        ArrangeContent();
    }

    public void ArrangeNow()
    {
        if (IsHandleCreated && !IsDisposed)
        {
            ArrangeContent();
        }
    }

    void ContentLayout(object? sender, WinForms.LayoutEventArgs eventArgs)
    {
        // Skips layouts raised by our own arranging or scrolling, and any that arrive while an
        // arrange is already posted.
        if (_arranging || _scrolling || _layoutQueued || !IsHandleCreated)
        {
            return;
        }
        _layoutQueued = true;
        BeginInvoke(() =>
        {
            _layoutQueued = false;
            if (!IsDisposed)
            {
                ArrangeContent();
            }
        });
    }

    void ArrangeContent()
    {
        if (_arranging || _scrolling || _content is null || _scrollbar is null)
        {
            return;
        }
        _arranging = true;
        try
        {
            // At 96 DPI the gutter is 14. With a 300 px client width, reserve mode gives fullWidth
            // = viewportWidth = 286. Otherwise fullWidth is 300 and viewportWidth is 286, and the
            // pass starts at 286 only if the last arrange used the gutter.
            int gutter = ScrollbarGutter;
            int fullWidth = Math.Max(1, ClientSize.Width - (_reserveScrollbarGutterWhenHidden ? gutter : 0));
            int viewportWidth = Math.Max(1, ClientSize.Width - gutter);
            int width = !_reserveScrollbarGutterWhenHidden && _scrollbarWidthUsed ? viewportWidth : fullWidth;
            StretchContentSuspended(width);
            Size preferred = _virtualContentHeight is { } height ? new(width, height) : MeasureContent(width);
            if (!_reserveScrollbarGutterWhenHidden)
            {
                // Reserve exactly one gutter only when the full-width pass proves
                // that the content is scrollable, then measure again at the
                // narrower width, where the content can have a different height.
                if (preferred.Height > ClientSize.Height && width != viewportWidth)
                {
                    width = viewportWidth;
                    StretchContentSuspended(width);
                    preferred = MeasureContent(width);
                    _fullWidthRejected = (preferred.Height, ClientSize.Height);
                }
                else if (preferred.Height <= ClientSize.Height
                    && width == viewportWidth
                    && viewportWidth != fullWidth
                    && (_fullWidthRejected is not { } rejected
                        || rejected.Full != preferred.Height
                        || rejected.Viewport != ClientSize.Height))
                {
                    // While the gutter is in use, try the full width again unless it
                    // was already rejected at these sizes, so the gutter doesn't
                    // toggle on and off while the window is otherwise static.
                    StretchContentSuspended(fullWidth);
                    Size fullPreferred = _virtualContentHeight is { } fullHeight
                        ? new(fullWidth, fullHeight)
                        : MeasureContent(fullWidth);
                    if (fullPreferred.Height <= ClientSize.Height)
                    {
                        width = fullWidth;
                        preferred = fullPreferred;
                    }
                    else
                    {
                        StretchContentSuspended(viewportWidth);
                        preferred = MeasureContent(viewportWidth);
                        _fullWidthRejected = (preferred.Height, ClientSize.Height);
                    }
                }
                _scrollbarWidthUsed = width == viewportWidth && viewportWidth != fullWidth;
                if (!_scrollbarWidthUsed)
                {
                    _fullWidthRejected = null;
                }
            }
            // The content is kept at least as tall as the viewport. A preferred height of 900 in a
            // 400 px viewport gives _maximum = 500.
            _content.Height = Math.Max(ClientSize.Height, preferred.Height);
            _maximum = Math.Max(0, _content.Height - ClientSize.Height);
            _scrollbar.SetBounds(width, 0, gutter, ClientSize.Height);
            _scrollbar.Visible = _maximum > 0;
            // Re-applies the current offset so it is clamped to the new maximum and the thumb gets
            // the new range.
            SetOffset(_offset);
            ViewportChanged?.Invoke();
        }
        finally
        {
            _arranging = false;
        }
    }

    /// <summary>
    /// For a top-down, non-wrapping flow, the height is the lowest visible child's bottom plus its
    /// bottom margin and the content's bottom padding, using positions from the last layout. Other
    /// layouts use GetPreferredSize constrained to the width.
    /// </summary>
    Size MeasureContent(int width)
    {
        if (_content.FlowDirection != WinForms.FlowDirection.TopDown || _content.WrapContents)
        {
            return _content.GetPreferredSize(new(width, 0));
        }
        int bottom = _content.Padding.Top;
        foreach (WinForms.Control child in _content.Controls)
        {
            if (child.Visible)
            {
                bottom = Math.Max(bottom, child.Bottom + child.Margin.Bottom);
            }
        }
        return new(width, bottom + _content.Padding.Bottom);
    }

    void StretchContentSuspended(int width)
    {
        _content.SuspendLayout();
        try
        {
            _content.Width = width;
            StretchContent(width);
        }
        finally
        {
            // performLayout: true reflows the children at the new width before the caller measures
            // them.
            _content.ResumeLayout(performLayout: true);
        }
    }

    void StretchContent(int width)
    {
        if (!_stretchChildren)
        {
            return;
        }
        foreach (WinForms.Control child in _content.Controls)
        {
            // Widths never drop below 1, even when the padding and margins exceed the available
            // width.
            child.Width = Math.Max(1, width - _content.Padding.Horizontal - child.Margin.Horizontal);
        }
    }

    /// <summary>
    /// Scales 14 px from 96 DPI with a floor of 12, so it is 21 px at 144 DPI.
    /// </summary>
    public int ScrollbarGutter => Math.Max(12, (int)Math.Round(14.0 * DeviceDpi / 96.0));

    public void SetScrollAccessibleName(string name) => _scrollbar.AccessibleName = name;
    public void ScrollTo(int offset) => SetOffset(offset);
    void SetOffset(int offset)
    {
        int clamped = Math.Clamp(offset, 0, _maximum);
        bool changed = clamped != _offset;
        _offset = clamped;
        // While set, moving the content's Top cannot start a nested ContentLayout or
        // ArrangeContent. ViewportChanged fires only after it clears, and only when the clamped
        // offset really changed.
        _scrolling = true;
        try
        {
            if (_content.Top != -_offset)
            {
                _content.Top = -_offset;
            }
            _scrollbar.UpdateRange(_offset, _maximum, ClientSize.Height);
        }
        finally
        {
            _scrolling = false;
        }
        if (changed)
        {
            ViewportChanged?.Invoke();
        }
    }

    void ObserveFocus(WinForms.Control control)
    {
        control.GotFocus += RevealFocusedControl;
        control.ControlAdded += ObserveAddedControl;
        foreach (WinForms.Control child in control.Controls)
        {
            ObserveFocus(child);
        }
    }

    void ObserveAddedControl(object? sender, WinForms.ControlEventArgs eventArgs)
    {
        if (eventArgs.Control is { } child)
        {
            ObserveFocus(child);
        }
    }

    void RevealFocusedControl(object? sender, EventArgs eventArgs)
    {
        if (sender is not WinForms.Control control || control == _content || !control.Focused)
        {
            return;
        }
        // The margin is 6 px scaled by DPI. With offset 100 and a control 30 px above the viewport
        // top, the new offset is 100 - 30 - 6 = 64.
        int margin = Math.Max(1, (int)Math.Round(6.0 * DeviceDpi / 96.0));
        // The control's top edge in this panel's client coordinates, which is negative when it is
        // scrolled above view.
        int top = PointToClient(control.PointToScreen(System.Drawing.Point.Empty)).Y;
        if (top < 0)
        {
            SetOffset(_offset + top - margin);
        }
        else if (top + control.Height > ClientSize.Height)
        {
            SetOffset(_offset + top + control.Height - ClientSize.Height + margin);
        }
    }

    public bool PreFilterMessage(ref WinForms.Message message)
    {
        const int WmMouseWheel = 0x020A;
        // Only wheel messages count, and only while the panel is visible, has a handle and has the
        // cursor over its client area.
        if (message.Msg != WmMouseWheel || !Visible || !IsHandleCreated || !ClientRectangle.Contains(PointToClient(WinForms.Cursor.Position)))
        {
            return false;
        }
        WinForms.Control? active = WinForms.Control.FromChildHandle(message.HWnd);
        // A wheel message aimed at another window, such as a dialog over this area, is passed on.
        if (active?.TopLevelControl != TopLevelControl)
        {
            return false;
        }
        // A focused input control keeps the wheel for changing its own value.
        if (active != null && active.Focused && (active is WinForms.TextBoxBase or WinForms.NumericUpDown or WinForms.ComboBox or ModernNumberBox or ModernSlider or ModernChoice))
        {
            return false;
        }
        // The wheel delta is the signed high word of WParam, normally 120 per notch, positive when
        // rolled away from the user.
        short delta = (short)((long)message.WParam >> 16);
        int systemWheelLines = WinForms.SystemInformation.MouseWheelScrollLines;
        // A setting of zero disables wheel scrolling, yet the message is still consumed.
        if (systemWheelLines == 0)
        {
            return true;
        }
        // A negative setting scrolls one viewport height per notch. Otherwise each line is 18 px
        // scaled by DPI, so 3 lines at 96 DPI give 54 px, and one notch away from the user
        // subtracts 54 from the offset.
        int pixelsPerClick = systemWheelLines < 0
            ? ClientSize.Height
            : Math.Max(1, systemWheelLines) * 18 * DeviceDpi / 96;
        SetOffset(_offset - (int)Math.Round(delta / 120.0 * pixelsPerClick));
        // Returning true keeps the message from reaching the control under the cursor.
        return true;
    }
}
