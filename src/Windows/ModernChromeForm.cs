using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>
/// Base of the themed windows. <see cref="ApplyModernChrome"/> turns the system frame off and gives
/// the form its own title bar (title, minimize, maximize and close buttons), a one-pixel theme
/// border and edge grips for resizing; the controls the form built so far move into
/// <see cref="ModernContentPanel"/> below the title bar, keeping their layout.
/// </summary>
internal class ModernChromeForm : Form
{
    private const int TitleBarHeightDip = 40;
    private const int CompactTitleBarHeightDip = 32;
    private const int ChromeButtonWidthDip = 46;
    private const int ResizeGripDip = 6;
    private const int WmNcHitTest = 0x0084;
    private const int HtClient = 1;

    private EditorThemePalette? _chromeTheme;
    private Panel? _titleBar;
    private Label? _titleLabel;
    private readonly List<ModernChromeButton> _chromeButtons = [];
    private bool _resizable;
    private bool _movable = true;
    private bool _canMaximize;

    /// <summary>The panel that holds the form's content once the chrome is applied; null before.</summary>
    protected Panel? ModernContentPanel { get; private set; }

    /// <summary>The palette the chrome was last drawn with.</summary>
    public EditorThemePalette ChromeTheme => _chromeTheme ?? EditorThemePalette.Resolve(GaldaVio.Core.EditorThemePreference.System);

    /// <summary>
    /// Replaces the system frame with the themed chrome. A dialog gets no minimize button; a compact
    /// title bar is 32 DIPs high instead of 40; a window that is not movable ignores title-bar drags.
    /// </summary>
    protected void ApplyModernChrome(
        EditorThemePalette theme,
        string title,
        bool resizable = true,
        bool showMinimizeButton = true,
        bool showMaximizeButton = true,
        bool isDialog = false,
        bool compactTitleBar = false,
        bool topMost = false,
        bool movable = true,
        bool closeButton = true)
    {
        ArgumentNullException.ThrowIfNull(theme);
        if (ModernContentPanel is not null)
        {
            Text = title;
            if (_titleLabel is not null) _titleLabel.Text = title;
            UpdateModernChromeTheme(theme);
            return;
        }
        _chromeTheme = theme;
        _resizable = resizable;
        _movable = movable;
        _canMaximize = resizable && showMaximizeButton;
        Text = title;
        if (topMost) TopMost = true;
        MinimizeBox = showMinimizeButton && !isDialog;
        MaximizeBox = _canMaximize;

        SuspendLayout();
        Size client = ClientSize;
        int border = Math.Max(1, DpiLayout.Px(this, 1));
        int titleHeight = DpiLayout.Px(this, compactTitleBar ? CompactTitleBarHeightDip : TitleBarHeightDip);

        var content = new Panel
        {
            BackColor = BackColor,
            ForeColor = ForeColor,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty
        };
        // The controls keep their coordinates: the content panel takes the old client area.
        Control[] existing = Controls.Cast<Control>().ToArray();
        content.Controls.AddRange(existing);
        _titleBar = BuildTitleBar(theme, title, titleHeight, compactTitleBar,
            showMinimizeButton && !isDialog, _canMaximize, closeButton);
        FormBorderStyle = FormBorderStyle.None;
        Padding = new Padding(border);
        Controls.Add(content);
        Controls.Add(_titleBar);
        ModernContentPanel = content;
        ClientSize = new Size(client.Width + border * 2, client.Height + titleHeight + border * 2);
        if (MinimumSize != Size.Empty)
            MinimumSize = new Size(MinimumSize.Width + border * 2, MinimumSize.Height + titleHeight + border * 2);
        ApplyChromeColors(theme);
        ResumeLayout(true);
    }

    /// <summary>Puts the whole window on glass (the content and the title bar) while the glass theme is active.</summary>
    protected void EnableGlassContent(Func<Control, bool>? exclude = null) =>
        AeroGlass.ApplyGlassTree(this, () => ChromeTheme, exclude);

    /// <summary>Registers the window as a glass backdrop and asks the window manager for rounded corners.</summary>
    protected void EnableGlassBackdrop()
    {
        AeroGlass.Attach(this, () => ChromeTheme);
        if (IsHandleCreated) ApplyWindowAttributes();
        else HandleCreated += (_, _) => ApplyWindowAttributes();
    }

    /// <summary>Moves an open window to another palette: the chrome first, then the form's content.</summary>
    public void RetargetTheme(EditorThemePalette next)
    {
        ArgumentNullException.ThrowIfNull(next);
        if (IsDisposed) return;
        UpdateModernChromeTheme(next);
        ApplyRetargetedTheme(next);
        Invalidate(true);
    }

    /// <summary>Recolours the form's own content after a retarget; the chrome is already done.</summary>
    protected virtual void ApplyRetargetedTheme(EditorThemePalette next)
    {
        if (ModernContentPanel is { } content)
        {
            content.BackColor = next.PanelBottom;
            content.ForeColor = next.Text;
        }
    }

    /// <summary>Recolours the title bar, its buttons and the border.</summary>
    protected void UpdateModernChromeTheme(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        _chromeTheme = theme;
        ApplyChromeColors(theme);
        if (IsHandleCreated) ApplyWindowAttributes();
    }

    private Panel BuildTitleBar(EditorThemePalette theme, string title, int height, bool compact,
        bool minimize, bool maximize, bool close)
    {
        var bar = new TitleBarPanel(this) { Dock = DockStyle.Top, Height = height };
        int buttonWidth = DpiLayout.Px(this, ChromeButtonWidthDip);
        var glyphs = new List<(ModernChromeGlyph Glyph, string Name)>();
        if (minimize) glyphs.Add((ModernChromeGlyph.Minimize, "Minimize"));
        if (maximize) glyphs.Add((ModernChromeGlyph.Maximize, "Maximize"));
        if (close) glyphs.Add((ModernChromeGlyph.Close, "Close"));
        // Docked right in reverse order, so Close ends up at the far right.
        for (int index = glyphs.Count - 1; index >= 0; index--)
        {
            (ModernChromeGlyph glyph, string name) = glyphs[index];
            var button = new ModernChromeButton(glyph, theme)
            {
                Dock = DockStyle.Right,
                Width = buttonWidth,
                AccessibleName = name,
                TabStop = false
            };
            button.Click += (_, _) => OnChromeButton(glyph);
            _chromeButtons.Add(button);
            bar.Controls.Add(button);
        }
        _titleLabel = new Label
        {
            Text = title,
            AutoSize = false,
            AutoEllipsis = true,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(DpiLayout.Px(this, 14), 0, 0, 0),
            BackColor = Color.Transparent,
            UseMnemonic = false,
            Font = AppTypography.Create(compact ? 9f : 9.5f, UiFontWeight.Medium, GraphicsUnit.Point, UiFontRole.Body)
        };
        _titleLabel.MouseDown += (_, eventArgs) => BeginTitleDrag(eventArgs);
        _titleLabel.DoubleClick += (_, _) => ToggleMaximize();
        bar.Controls.Add(_titleLabel);
        _titleLabel.BringToFront();
        return bar;
    }

    private void ApplyChromeColors(EditorThemePalette theme)
    {
        BackColor = theme.Border;
        if (_titleBar is not null)
        {
            _titleBar.BackColor = theme.PanelTop;
            _titleBar.Invalidate();
        }
        if (_titleLabel is not null) _titleLabel.ForeColor = theme.Text;
        foreach (ModernChromeButton button in _chromeButtons) button.ApplyTheme(theme);
    }

    private void ApplyWindowAttributes()
    {
        EditorThemePalette theme = ChromeTheme;
        int dark = theme.IsDark ? 1 : 0;
        int corners = NativeMethods.DWMWCP_ROUND;
        NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
        NativeMethods.DwmSetWindowAttribute(Handle, NativeMethods.DWMWA_WINDOW_CORNER_PREFERENCE, ref corners, sizeof(int));
    }

    private void OnChromeButton(ModernChromeGlyph glyph)
    {
        switch (glyph)
        {
            case ModernChromeGlyph.Minimize:
                WindowState = FormWindowState.Minimized;
                break;
            case ModernChromeGlyph.Maximize:
                ToggleMaximize();
                break;
            default:
                Close();
                break;
        }
    }

    private void ToggleMaximize()
    {
        if (!_canMaximize) return;
        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
    }

    private void BeginTitleDrag(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button != MouseButtons.Left || !_movable || eventArgs.Clicks > 1) return;
        NativeMethods.ReleaseCapture();
        NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, new IntPtr(NativeMethods.HT_CAPTION), IntPtr.Zero);
    }

    protected override void OnResize(EventArgs eventArgs)
    {
        base.OnResize(eventArgs);
        // A maximized window has no border to grab, so the border padding is dropped.
        if (ModernContentPanel is not null)
        {
            int border = WindowState == FormWindowState.Maximized ? 0 : Math.Max(1, DpiLayout.Px(this, 1));
            if (Padding.All != border) Padding = new Padding(border);
        }
    }

    protected override void WndProc(ref Message message)
    {
        base.WndProc(ref message);
        if (message.Msg != WmNcHitTest || !_resizable || ModernContentPanel is null
            || WindowState != FormWindowState.Normal || (int)message.Result != HtClient)
            return;
        Point point = PointToClient(new Point(unchecked((short)(long)message.LParam), unchecked((short)((long)message.LParam >> 16))));
        int grip = DpiLayout.Px(this, ResizeGripDip);
        bool left = point.X < grip, right = point.X >= ClientSize.Width - grip;
        bool top = point.Y < grip, bottom = point.Y >= ClientSize.Height - grip;
        nint hit = (top, bottom, left, right) switch
        {
            (true, _, true, _) => NativeMethods.HTTOPLEFT,
            (true, _, _, true) => NativeMethods.HTTOPRIGHT,
            (_, true, true, _) => NativeMethods.HTBOTTOMLEFT,
            (_, true, _, true) => NativeMethods.HTBOTTOMRIGHT,
            (true, _, _, _) => NativeMethods.HTTOP,
            (_, true, _, _) => NativeMethods.HTBOTTOM,
            (_, _, true, _) => NativeMethods.HTLEFT,
            (_, _, _, true) => NativeMethods.HTRIGHT,
            _ => 0
        };
        if (hit != 0) message.Result = hit;
    }

    /// <summary>The title bar: it paints the glass behind itself and drags the window from its empty area.</summary>
    private sealed class TitleBarPanel : Panel
    {
        private readonly ModernChromeForm _owner;

        public TitleBarPanel(ModernChromeForm owner)
        {
            _owner = owner;
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs eventArgs)
        {
            if (AeroGlass.PaintBehind(this, eventArgs.Graphics))
            {
                using var frost = new SolidBrush(AeroGlass.PanelFrost(BackColor));
                eventArgs.Graphics.FillRectangle(frost, ClientRectangle);
                return;
            }
            EditorThemePalette theme = _owner.ChromeTheme;
            using var brush = new LinearGradientBrush(ClientRectangle.IsEmpty ? new Rectangle(0, 0, 1, 1) : ClientRectangle,
                theme.PanelTop, theme.PanelBottom, LinearGradientMode.Vertical);
            eventArgs.Graphics.FillRectangle(brush, ClientRectangle);
            using var divider = new Pen(theme.Divider);
            eventArgs.Graphics.DrawLine(divider, 0, Height - 1, Width, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs eventArgs)
        {
            base.OnMouseDown(eventArgs);
            _owner.BeginTitleDrag(eventArgs);
        }

        protected override void OnDoubleClick(EventArgs eventArgs)
        {
            base.OnDoubleClick(eventArgs);
            _owner.ToggleMaximize();
        }
    }
}
