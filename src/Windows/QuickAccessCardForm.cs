/*
 * Runs a small capture card whose sizes are kept in DIPs and turned into pixels with Px at the
 * window's DPI. A static, locked list of open cards lets a theme change reach every card and lets
 * stacking cards find their siblings; a card joins it in OnLoad and leaves it on close or dispose.
 * A 250 ms timer compares the tick count with a deadline that clicks, keys and mouse presses push
 * back. Subclasses supply buttons through AddButton, media through SetMedia and behaviour through
 * the virtual hooks.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Base of the quick-access cards shown after a capture or a recording: a small topmost card in the
/// chosen screen corner with the capture's thumbnail, a row of action buttons the card adds by
/// slot, and a status line. It closes by itself after the auto-close time unless the pointer is over
/// it or the card asks to stay open; cards that stack sit above one another. Double-click runs the
/// default action, Enter opens, a right-click asks for the context menu and dragging the preview
/// drags out the file the card prepares.
/// </summary>
internal abstract class QuickAccessCardForm : Form
{
    /// <summary>
    /// These layout sizes are in device-independent pixels, and Px scales them by DeviceDpi / 96,
    /// so at 144 DPI the 300 DIP card is 450 pixels wide.
    /// </summary>
    private const int CardWidthDip = 300;
    private const int PreviewMaxHeightDip = 200;
    private const int PreviewMinHeightDip = 96;
    private const int ButtonRowDip = 44;
    private const int StatusDip = 24;
    private const int MarginDip = 12;
    private const int ScreenGapDip = 16;

    /// <summary>
    /// This list is shared by all cards, and every access locks it, since ApplyThemeToOpenCards may
    /// be called off a card's thread, as its InvokeRequired check allows.
    /// </summary>
    private static readonly List<QuickAccessCardForm> OpenCards = [];

    private readonly int _autoCloseSeconds;
    private readonly int _mediaWidth;
    private readonly int _mediaHeight;
    /// <summary>
    /// Buttons are kept by slot for enabling and replacing, while _buttonOrder holds the row order.
    /// The close button is only in the dictionary, so the row layout leaves it out and places it on
    /// its own.
    /// </summary>
    private readonly Dictionary<QuickAccessSlot, ModernDialogButton> _buttons = [];
    private readonly List<ModernDialogButton> _buttonOrder = [];
    /// <summary>
    /// The timer polls four times a second rather than firing once, so the deadline can move and
    /// hover can be checked.
    /// </summary>
    private readonly System.Windows.Forms.Timer _autoClose = new() { Interval = 250 };
    private readonly ToolTip _toolTip = new();
    private readonly ModernDialogButton _close;
    private Bitmap? _thumbnail;
    private Bitmap? _blur;
    private string _status = string.Empty;
    private bool _statusError;
    private bool _statusBusy;
    /// <summary>
    /// This is a deadline on the Environment.TickCount64 clock; 0 means the card never closes by
    /// itself.
    /// </summary>
    private long _closeAt;
    private Point _pressPoint;
    private bool _dragging;

    protected QuickAccessCardForm(EditorThemePalette theme, QuickAccessCorner corner, int autoCloseSeconds,
        int mediaWidth, int mediaHeight, string title, string accessibleDescription)
    {
        Theme = theme ?? throw new ArgumentNullException(nameof(theme));
        Corner = corner;
        _autoCloseSeconds = Math.Max(0, autoCloseSeconds);
        _mediaWidth = Math.Max(1, mediaWidth);
        _mediaHeight = Math.Max(1, mediaHeight);
        Text = title;
        AccessibleName = title;
        AccessibleDescription = accessibleDescription;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        DoubleBuffered = true;
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        Font = AppTypography.Create(9f, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
        _close = CreateButton("Close", GaldaVioIcon.Close, null, false, Close);
        _buttons[QuickAccessSlot.Close] = _close;
        Controls.Add(_close);
        _autoClose.Tick += (_, _) => AutoCloseTick();
    }

    protected EditorThemePalette Theme { get; private set; }

    protected QuickAccessCorner Corner { get; }

    /// <summary>The capture's thumbnail once it is ready, else a blank of the capture's aspect.</summary>
    protected Image MediaSource => _thumbnail ?? (_placeholder ??= new Bitmap(
        Math.Max(1, Math.Min(_mediaWidth, 64)), Math.Max(1, (int)Math.Round(Math.Min(_mediaWidth, 64) * (double)_mediaHeight / _mediaWidth))));

    /// <summary>
    /// MediaSource creates this lazily and Dispose frees it; a 1920x1080 capture gives a 64x36
    /// blank.
    /// </summary>
    private Bitmap? _placeholder;

    /// <summary>The desktop rectangle whose screen the card opens on; null for the screen under the pointer.</summary>
    protected virtual Rectangle? PreferredScreenBounds => null;

    /// <summary>Cards that stack open above the ones already shown instead of replacing their spot.</summary>
    protected virtual bool StacksWithSiblings => false;

    /// <summary>While true the auto-close waits.</summary>
    protected virtual bool KeepOpen => false;

    /// <summary>What a double-click on the preview does; null for nothing.</summary>
    protected virtual Action? DefaultAction => null;

    /// <summary>Enter on the card.</summary>
    protected virtual void OnCardOpen()
    {
    }

    /// <summary>Gives the card the first look at a key; true when it handled it.</summary>
    protected virtual bool OnCardShortcut(Keys keyData) => false;

    /// <summary>A right-click on the card, at a screen point.</summary>
    protected virtual void OnCardContextMenu(Point screenPoint)
    {
    }

    /// <summary>The file a drag out of the preview carries; null when the card has none to offer.</summary>
    protected virtual Task<QuickAccessDragPayload?> CreateDragPayloadAsync() => Task.FromResult<QuickAccessDragPayload?>(null);

    /// <summary>Recolours every open card, for a theme change in settings.</summary>
    public static void ApplyThemeToOpenCards(EditorThemePalette theme)
    {
        ArgumentNullException.ThrowIfNull(theme);
        QuickAccessCardForm[] cards;
        // The list is copied under the lock, so the cards are restyled without holding it. A card
        // owned by another thread is restyled through BeginInvoke on that card's own thread.
        lock (OpenCards) cards = OpenCards.ToArray();
        foreach (QuickAccessCardForm card in cards)
        {
            if (card.IsDisposed) continue;
            if (card.InvokeRequired) card.BeginInvoke(() => card.ApplyCardTheme(theme));
            else card.ApplyCardTheme(theme);
        }
    }

    /// <summary>
    /// A thumbnail of BGRA pixels (rows <paramref name="stride"/> bytes apart) fitted inside the
    /// maximum size, never enlarged.
    /// </summary>
    public static Bitmap CreateThumbnail(ReadOnlyMemory<byte> bgraPixels, int width, int height, int stride, int maxWidth, int maxHeight)
    {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "The frame has no pixels.");
        // The last row needs only width * 4 bytes, not a full stride. Example: width 100, stride
        // 416 and height 10 need 416 * 9 + 400 = 4144 bytes. The long cast keeps the product from
        // overflowing int.
        if (stride < width * 4 || bgraPixels.Length < (long)stride * (height - 1) + width * 4)
            throw new ArgumentException("The pixel buffer is smaller than the frame.", nameof(bgraPixels));
        using var full = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        BitmapData data = full.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            ReadOnlySpan<byte> source = bgraPixels.Span;
            // Rows are copied one at a time because the source stride and the bitmap's own stride
            // can differ.
            for (int row = 0; row < height; row++)
                Marshal.Copy(source.Slice(row * stride, width * 4).ToArray(), 0, data.Scan0 + row * data.Stride, width * 4);
        }
        finally
        {
            full.UnlockBits(data);
        }
        // The scale is never above 1, so small frames are not enlarged. Example: 1920x1080 into
        // 320x200 gives min(0.167, 0.185), a 320x180 thumbnail.
        double fit = Math.Min(1.0, Math.Min(maxWidth / (double)width, maxHeight / (double)height));
        int targetWidth = Math.Max(1, (int)Math.Round(width * fit));
        int targetHeight = Math.Max(1, (int)Math.Round(height * fit));
        var thumbnail = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
        using Graphics graphics = Graphics.FromImage(thumbnail);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // SourceCopy writes the scaled pixels, alpha included, instead of blending them onto the
        // empty bitmap.
        graphics.CompositingMode = CompositingMode.SourceCopy;
        graphics.DrawImage(full, new Rectangle(0, 0, targetWidth, targetHeight));
        return thumbnail;
    }

    /// <summary>A soft backdrop from the thumbnail: shrunk to an eighth and smoothly scaled back up.</summary>
    public static Bitmap CreateBlurSource(Bitmap thumbnail)
    {
        ArgumentNullException.ThrowIfNull(thumbnail);
        // Example: a 320x180 thumbnail shrinks to 40x22 and is scaled back up to 320x180; the
        // smooth upscale from so few pixels is what softens it.
        int smallWidth = Math.Max(1, thumbnail.Width / 8), smallHeight = Math.Max(1, thumbnail.Height / 8);
        using var small = new Bitmap(smallWidth, smallHeight, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(small))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.DrawImage(thumbnail, new Rectangle(0, 0, smallWidth, smallHeight));
        }
        var blur = new Bitmap(thumbnail.Width, thumbnail.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(blur))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(small, new Rectangle(0, 0, blur.Width, blur.Height));
        }
        return blur;
    }

    /// <summary>Takes ownership of the thumbnail and its blur and shows them.</summary>
    protected void SetMedia(Bitmap thumbnail, Bitmap blur)
    {
        ArgumentNullException.ThrowIfNull(thumbnail);
        ArgumentNullException.ThrowIfNull(blur);
        // Ownership passed with the call, so a card that is already disposed frees the bitmaps
        // itself.
        if (IsDisposed)
        {
            thumbnail.Dispose();
            blur.Dispose();
            return;
        }
        // Earlier media are freed before being replaced, since OnPaint reads only these fields.
        _thumbnail?.Dispose();
        _blur?.Dispose();
        _thumbnail = thumbnail;
        _blur = blur;
        Invalidate();
    }

    /// <summary>Adds an action button in the card's button row (in call order, primary ones accented).</summary>
    protected void AddButton(QuickAccessSlot slot, string tooltip, GaldaVioIcon icon, string? label, bool primary, Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        ModernDialogButton button = CreateButton(tooltip, icon, label, primary, action);
        // Adding to a slot that already has a button replaces it: the old button leaves the row
        // and is disposed, and the new one goes to the end of the row.
        if (_buttons.Remove(slot, out ModernDialogButton? previous))
        {
            _buttonOrder.Remove(previous);
            Controls.Remove(previous);
            previous.Dispose();
        }
        _buttons[slot] = button;
        _buttonOrder.Add(button);
        Controls.Add(button);
        LayoutCard();
    }

    protected void SetSlotEnabled(QuickAccessSlot slot, bool enabled)
    {
        if (_buttons.TryGetValue(slot, out ModernDialogButton? button)) button.Enabled = enabled;
    }

    /// <summary>Shows a status line: an error in the danger colour, busy with an ellipsis glyph, success in the accent.</summary>
    protected void ShowStatus(string text, bool error, bool busy, bool success)
    {
        _status = text ?? string.Empty;
        _statusError = error;
        _statusBusy = busy;
        _statusSuccess = success;
        // Screen readers are told the description changed, and only the status strip is repainted.
        AccessibilityNotifyClients(AccessibleEvents.DescriptionChange, -1);
        Invalidate(StatusBounds);
    }

    private bool _statusSuccess;

    /// <summary>Starts the auto-close time again from now.</summary>
    protected void ResetAutoClose()
    {
        // Example: 5 seconds from a tick count of 10000 gives a deadline of 15000. With auto-close
        // off the deadline stays 0.
        _closeAt = _autoCloseSeconds > 0 ? Environment.TickCount64 + _autoCloseSeconds * 1000L : 0;
    }

    private ModernDialogButton CreateButton(string tooltip, GaldaVioIcon icon, string? label, bool primary, Action action)
    {
        var button = new ModernDialogButton
        {
            Icon = icon,
            Text = label ?? string.Empty,
            AccessibleName = tooltip,
            Radius = 8
        };
        StyleButton(button, primary);
        // The primary flag is kept in Tag so that ApplyCardTheme can restyle the button later.
        button.Tag = primary;
        button.Click += (_, _) =>
        {
            // Using any button starts the auto-close time again before its action runs.
            ResetAutoClose();
            action();
        };
        _toolTip.SetToolTip(button, tooltip);
        return button;
    }

    private void StyleButton(ModernDialogButton button, bool primary)
    {
        button.BackColor = primary ? Theme.Accent : Theme.Button;
        button.ForeColor = primary ? Theme.AccentText : Theme.Text;
        button.BorderColor = primary ? Theme.Accent : Theme.Border;
        button.HoverBackColor = primary ? Theme.AccentHover : Theme.ButtonHover;
        button.PressedBackColor = Theme.ButtonActive;
        button.FocusRingColor = Theme.FocusRing;
    }

    private void ApplyCardTheme(EditorThemePalette theme)
    {
        Theme = theme;
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        foreach (ModernDialogButton button in _buttons.Values) StyleButton(button, button.Tag is true);
        Invalidate(true);
    }

    private float Scale => DeviceDpi / 96f;

    private int Px(int dip) => (int)Math.Round(dip * Scale);

    /// <summary>
    /// The preview takes the card's inner width scaled to the capture's aspect, held between 96 and
    /// 200 DIP. At 96 DPI a 16:9 capture gives 276 * 9 / 16 = 155, while a 9:16 capture would give
    /// 491 and is held at 200.
    /// </summary>
    private int PreviewHeight => Math.Clamp((int)Math.Round((Px(CardWidthDip) - Px(MarginDip) * 2) * (double)_mediaHeight / _mediaWidth),
        Px(PreviewMinHeightDip), Px(PreviewMaxHeightDip));

    private Rectangle PreviewBounds => new(Px(MarginDip), Px(MarginDip), Px(CardWidthDip) - Px(MarginDip) * 2, PreviewHeight);

    private Rectangle StatusBounds => new(Px(MarginDip), PreviewBounds.Bottom, PreviewBounds.Width, Px(StatusDip));

    private void LayoutCard()
    {
        // The height adds up the top margin, preview, status strip, button row and half a margin.
        ClientSize = new Size(Px(CardWidthDip), Px(MarginDip) + PreviewHeight + Px(StatusDip) + Px(ButtonRowDip) + Px(MarginDip) / 2);
        int size = Px(28);
        // The close button sits in the top-right corner inside the preview and is brought to the
        // front so it stays above it.
        _close.SetBounds(ClientSize.Width - Px(MarginDip) - size - Px(4), Px(MarginDip) + Px(4), size, size);
        _close.BringToFront();
        int gap = Px(6);
        int top = StatusBounds.Bottom + Px(4);
        int height = Px(ButtonRowDip) - Px(8);
        int x = Px(MarginDip);
        int available = ClientSize.Width - Px(MarginDip) * 2;
        int labelled = _buttonOrder.Count(button => button.Text.Length > 0);
        int iconWidth = height;
        // Icon-only buttons are square, and labelled buttons share the rest of the row but are
        // never narrower than an icon. Example at 96 DPI: a 276-pixel row with 36-pixel buttons,
        // three buttons and one labelled gives (276 - 72 - 12) / 1 = 192.
        int labelWidth = labelled == 0 ? 0
            : Math.Max(iconWidth, (available - iconWidth * (_buttonOrder.Count - labelled) - gap * (_buttonOrder.Count - 1)) / labelled);
        foreach (ModernDialogButton button in _buttonOrder)
        {
            int width = button.Text.Length > 0 ? labelWidth : iconWidth;
            button.SetBounds(x, top, width, height);
            x += width + gap;
        }
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams parameters = base.CreateParams;
            // WS_EX_TOOLWINDOW keeps the card out of the taskbar and the Alt+Tab list.
            parameters.ExStyle |= NativeMethods.WS_EX_TOOLWINDOW;
            return parameters;
        }
    }

    protected override void OnLoad(EventArgs eventArgs)
    {
        base.OnLoad(eventArgs);
        // Layout must come first because StartLocation places the card by its Width and Height.
        LayoutCard();
        Location = StartLocation();
        // The card is registered only after its spot is chosen, although the sibling search skips
        // this card anyway.
        lock (OpenCards) OpenCards.Add(this);
        ResetAutoClose();
        // With auto-close off, the timer never runs.
        if (_autoCloseSeconds > 0) _autoClose.Start();
    }

    /// <summary>The corner spot on the chosen screen, above (or below) the cards already stacked there.</summary>
    private Point StartLocation()
    {
        Screen screen = PreferredScreenBounds is { } bounds ? Screen.FromRectangle(bounds) : Screen.FromPoint(Cursor.Position);
        Rectangle area = screen.WorkingArea;
        int gap = Px(ScreenGapDip);
        bool left = Corner is QuickAccessCorner.TopLeft or QuickAccessCorner.BottomLeft;
        bool top = Corner is QuickAccessCorner.TopLeft or QuickAccessCorner.TopRight;
        int x = left ? area.Left + gap : area.Right - gap - Width;
        int y = top ? area.Top + gap : area.Bottom - gap - Height;
        // Each visible stacking card on the same screen pushes this one past it, half a screen gap
        // apart: below its bottom in a top corner, above its top in a bottom corner. The clamp
        // keeps the card on the work area, so once the column is full, new cards overlap the last
        // one.
        if (StacksWithSiblings)
        {
            QuickAccessCardForm[] siblings;
            lock (OpenCards) siblings = OpenCards.Where(card => card != this && !card.IsDisposed && card.Visible && card.StacksWithSiblings).ToArray();
            foreach (QuickAccessCardForm sibling in siblings.Where(card => Screen.FromControl(card).Equals(screen)))
            {
                y = top ? Math.Max(y, sibling.Bottom + gap / 2) : Math.Min(y, sibling.Top - gap / 2 - Height);
            }
            y = Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - Height));
        }
        return new Point(x, y);
    }

    private void AutoCloseTick()
    {
        if (_closeAt == 0 || IsDisposed) return;
        // The deadline is pushed back while KeepOpen holds, while the pointer is over the card, or
        // while the card has focus on a control and its status is busy. Once none of these holds,
        // the full time runs again.
        if (KeepOpen || Bounds.Contains(Cursor.Position) || ContainsFocus && ActiveControl is not null && _statusBusy)
        {
            ResetAutoClose();
            return;
        }
        if (Environment.TickCount64 >= _closeAt)
        {
            _autoClose.Stop();
            Close();
        }
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        float scale = Scale;
        using (var border = new Pen(Theme.Border, Math.Max(1, scale)))
            graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        Rectangle preview = PreviewBounds;
        using GraphicsPath frame = GaldaVioSurfacePanel.CreateRoundedPath(preview, 8 * scale);
        // The clip is saved and restored so the frame stroke below is drawn unclipped.
        GraphicsState state = graphics.Save();
        graphics.SetClip(frame);
        using (var canvas = new SolidBrush(Theme.CanvasTop)) graphics.FillRectangle(canvas, preview);
        // The blur is stretched over the whole preview and the thumbnail is fitted and centred
        // over it, so the blur fills the bands a different aspect leaves.
        if (_blur is not null) graphics.DrawImage(_blur, preview);
        if (_thumbnail is not null)
        {
            // This fit can enlarge a thumbnail that is smaller than the preview.
            double fit = Math.Min(preview.Width / (double)_thumbnail.Width, preview.Height / (double)_thumbnail.Height);
            int width = (int)Math.Round(_thumbnail.Width * fit), height = (int)Math.Round(_thumbnail.Height * fit);
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(_thumbnail, new Rectangle(preview.Left + (preview.Width - width) / 2, preview.Top + (preview.Height - height) / 2, width, height));
        }
        graphics.Restore(state);
        using (var framePen = new Pen(Theme.Border, Math.Max(1, scale))) graphics.DrawPath(framePen, frame);
        if (_status.Length > 0)
        {
            Color color = _statusError ? Theme.StatusDanger : _statusSuccess ? Theme.Accent : Theme.MutedText;
            TextRenderer.DrawText(graphics, _statusBusy ? _status : _status, Font, StatusBounds, color,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }
    }

    protected override bool ProcessCmdKey(ref Message message, Keys keyData)
    {
        ResetAutoClose();
        // Every key restarts the auto-close. The card's own shortcut is tried first, so it can
        // take Esc or Enter before the defaults.
        if (OnCardShortcut(keyData)) return true;
        switch (keyData)
        {
            case Keys.Escape:
                Close();
                return true;
            case Keys.Enter:
                OnCardOpen();
                return true;
        }
        return base.ProcessCmdKey(ref message, keyData);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        ResetAutoClose();
        _pressPoint = eventArgs.Location;
        _dragging = false;
        // The point is given in screen coordinates so a menu can open there directly.
        if (eventArgs.Button == MouseButtons.Right) OnCardContextMenu(PointToScreen(eventArgs.Location));
    }

    protected override async void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        // A drag starts only from a left press inside the preview, once the pointer passes the
        // system drag distance. _dragging then stays set until the next press, so one press gives
        // at most one drag.
        if (eventArgs.Button != MouseButtons.Left || _dragging || !PreviewBounds.Contains(_pressPoint)) return;
        Size drag = SystemInformation.DragSize;
        if (Math.Abs(eventArgs.X - _pressPoint.X) < drag.Width && Math.Abs(eventArgs.Y - _pressPoint.Y) < drag.Height) return;
        // The flag is set before the await so that moves during it don't request a second payload.
        _dragging = true;
        QuickAccessDragPayload? payload;
        try
        {
            payload = await CreateDragPayloadAsync();
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            ShowStatus("Drag unavailable: " + exception.Message, true, false, false);
            return;
        }
        // The card may have closed while the payload was being prepared.
        if (payload is null || IsDisposed) return;
        try
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { payload.Path });
            DoDragDrop(data, DragDropEffects.Copy);
        }
        finally
        {
            // DoDragDrop returns when the drag ends, so the payload is released after the drop,
            // and also when the drag throws.
            payload.Release();
        }
    }

    protected override void OnMouseDoubleClick(MouseEventArgs eventArgs)
    {
        base.OnMouseDoubleClick(eventArgs);
        // The default action runs only for a double-click inside the preview; a double-click
        // elsewhere does nothing.
        if (eventArgs.Button == MouseButtons.Left && PreviewBounds.Contains(eventArgs.Location)) DefaultAction?.Invoke();
    }

    protected override void OnFormClosed(FormClosedEventArgs eventArgs)
    {
        lock (OpenCards) OpenCards.Remove(this);
        _autoClose.Stop();
        base.OnFormClosed(eventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The card is also removed here in case it is disposed without being closed.
            lock (OpenCards) OpenCards.Remove(this);
            _autoClose.Dispose();
            _toolTip.Dispose();
            _thumbnail?.Dispose();
            _blur?.Dispose();
            _placeholder?.Dispose();
        }
        base.Dispose(disposing);
    }
}
