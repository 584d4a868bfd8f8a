/*
 * Draws a right-aligned status pill that shows a trimmed message, an optional red error dot, an
 * optional Undo link and, while busy, an animated progress track. A lifetime timer hides messages
 * after 4 s, or 7 s for errors, and the _shown tween fades the pill in and out. Busy state keeps
 * the toast showing with no deadline. When busy ends with a message still up and no timer running,
 * the normal lifetime starts. Paint records the Undo and track rectangles, and mouse handling and
 * the frame timer read them back for hit-testing and partial repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// A floating notification ("Deleted.", "Couldn't save this recording.")
/// drawn as a pill at the control's right edge. It can offer an Undo link and
/// shows a moving busy track while work is in progress; messages hide
/// themselves after a lifetime.
/// </summary>
internal sealed class RecordingEditorStatusToast : Control, IThemedControl
{
    private const int MessageLifetimeMs = 4_000;
    private const int ErrorLifetimeMs = 7_000;

    private readonly UiPaintCache _paint = new();
    private readonly Font _font = AppTypography.Create(9.75F, UiFontWeight.Regular, GraphicsUnit.Point, UiFontRole.Body);
    private readonly Font _linkFont = AppTypography.CreateCommand(9F, GraphicsUnit.Point);
    /// <summary>
    /// Runs once per message, then stops itself on its first tick.
    /// </summary>
    private readonly System.Windows.Forms.Timer _lifetime = new();
    /// <summary>
    /// Fires every 50 ms while busy and motion is enabled, and repaints only the track strip.
    /// </summary>
    private readonly System.Windows.Forms.Timer _busyFrames = new() { Interval = 50 };
    private readonly UiTween _shown;
    private readonly UiTween _undoHover;

    private EditorThemePalette _theme;
    private string _message;
    private bool _messageVisible;
    private bool _error;
    private bool _undo;
    private bool _busy;
    /// <summary>
    /// Hit-test rectangle for the Undo link. It is set during paint and emptied whenever Undo is
    /// not clickable.
    /// </summary>
    private RectangleF _undoBounds;
    /// <summary>
    /// Track rectangle plus one scaled pixel of margin. The busy timer invalidates this area only.
    /// </summary>
    private RectangleF _trackBounds;

    public event EventHandler? UndoRequested;

    public RecordingEditorStatusToast(EditorThemePalette theme)
    {
        _message = string.Empty;
        _theme = theme;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        TabStop = false;
        AccessibleRole = AccessibleRole.StatusBar;
        AccessibleName = "Status";
        _shown = new UiTween(this);
        _undoHover = new UiTween(this);
        _lifetime.Tick += (_, _) =>
        {
            _lifetime.Stop();
            _messageVisible = false;
            UpdateShown();
        };
        _busyFrames.Tick += (_, _) => Invalidate(Rectangle.Round(_trackBounds));
        AeroGlass.RegisterLayer(this, OnPaint);
    }

    /// <summary>
    /// Busy keeps the toast up even when the busy label is empty and no message is visible.
    /// </summary>
    public bool Showing => _messageVisible || _busy;

    /// <summary>
    /// _undo can stay true after the message times out. The link then keeps drawing during the
    /// fade-out, but it can no longer be clicked.
    /// </summary>
    private bool UndoAvailable => _undo && _messageVisible;

    public void ApplyTheme(EditorThemePalette theme)
    {
        _theme = theme;
        Invalidate();
    }

    public void ShowMessage(string text, bool error)
    {
        SetMessage(text, error);
        Restart(error ? ErrorLifetimeMs : MessageLifetimeMs);
        UpdateShown();
    }

    public void OfferUndo(int lifetimeMs)
    {
        // SetMessage clears _undo, so a new message is only set when nothing is visible, and _undo
        // is raised afterwards.
        if (!_messageVisible)
        {
            SetMessage("Deleted.", false);
        }

        _undo = true;
        Restart(lifetimeMs);
        UpdateShown();
    }

    public void HideUndo()
    {
        if (!_undo)
        {
            return;
        }

        _undo = false;
        Invalidate();
    }

    public void SetBusy(bool busy, string? label = null)
    {
        if (_busy == busy)
        {
            return;
        }

        _busy = busy;
        _busyFrames.Enabled = busy && UiMotion.Enabled;
        // A busy label only replaces the text when no message is visible, so an existing message
        // keeps its text and deadline.
        if (busy && !_messageVisible)
        {
            // Stick until cleared: the save finishes when it finishes.
            SetMessage(label ?? string.Empty, false);
            _lifetime.Stop();
        }
        else if (!busy && _messageVisible && !_lifetime.Enabled)
        {
            Restart(MessageLifetimeMs);
        }

        UpdateShown();
    }

    private void SetMessage(string text, bool error)
    {
        _message = text.Trim();
        // Whitespace-only text trims to empty and counts as no message.
        _messageVisible = _message.Length > 0;
        _error = error;
        _undo = false;
        AccessibleDescription = _message;
        // Announces the new text to accessibility clients through the description set above.
        AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
    }

    private void Restart(int lifetimeMs)
    {
        _lifetime.Stop();
        // Clamped to at least 1 ms, because WinForms timers reject lower intervals; zero or
        // negative lifetimes then expire almost at once.
        _lifetime.Interval = Math.Max(1, lifetimeMs);
        _lifetime.Start();
    }

    private void UpdateShown()
    {
        _shown.SetTarget(Showing ? 1F : 0F);
        Invalidate();
    }

    /// <summary>
    /// Logical-to-device factor with 96 DPI as 1.0; at 144 DPI it is 1.5.
    /// </summary>
    private float DpiScale => DeviceDpi / 96F;

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        var parentColor = Parent?.BackColor ?? _theme.ShellBottom;
        // Where the glass layer cannot paint what lies behind, the opaque
        // parent color is used.
        if (!AeroGlass.PaintBehind(this, graphics))
        {
            graphics.Clear(parentColor);
        }

        // With motion off, the fade is skipped and the pill snaps fully on or off.
        var shown = UiMotion.Enabled ? UiMotion.SmoothStep(_shown.Value) : Showing ? 1F : 0F;
        // Nearly faded out, or nothing to draw: the Undo bounds are cleared so the invisible link
        // cannot be clicked.
        if (shown <= 0.01F || _message.Length == 0 && !_busy)
        {
            _undoBounds = RectangleF.Empty;
            return;
        }

        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var scale = DpiScale;

        var highContrast = SystemInformation.HighContrast;
        // Undo width is measured text plus 12 scaled pixels of padding, and zero when there is no
        // link.
        var linkWidth = _undo ? AppTypography.MeasureSingleLine(graphics, "Undo", _linkFont).Width + 12F * scale : 0F;
        var pill = ResolvePill(graphics, scale, linkWidth, shown);
        var fill = highContrast ? SystemColors.Control : UiMotion.Blend(parentColor, _theme.PanelBottom, shown);
        var path = _paint.RoundedPath(pill, 8F * scale);
        graphics.FillPath(_paint.Brush(fill), path);
        if (highContrast)
        {
            graphics.DrawPath(_paint.Pen(SystemColors.WindowText, scale), path);
        }

        PaintMessage(graphics, pill, fill, shown, linkWidth);
        PaintUndo(graphics, pill, fill, shown, linkWidth);
        PaintTrack(graphics, pill, fill, shown);
    }

    private RectangleF ResolvePill(Graphics graphics, float scale, float undoWidth, float shown)
    {
        var textWidth = _message.Length == 0 ? 0F : AppTypography.MeasureSingleLine(graphics, _message, _font).Width;
        var dotWidth = _error ? 16F * scale : 0F;
        // Width is dot + text + undo + 24 padding, clamped between 40 and the control width. For
        // example, at scale 1 with a 16 px dot, 100 px of text and a 40 px link, it is 180, and
        // the pill starts at Width − 180.
        var width = Math.Min(Width - 1F, Math.Max(40F * scale, dotWidth + textWidth + undoWidth + 24F * scale));
        var height = Math.Min(Height - 1F, 32F * scale);
        var target = new RectangleF(Width - width, (Height - height) / 2F, width, height);
        if (UiMotion.MovementEnabled)
        {
            // While fading in, the pill starts 4 scaled pixels lower and rises as shown reaches 1.
            target.Offset(0F, (1F - shown) * 4F * scale);
        }

        return target;
    }

    private void PaintMessage(Graphics graphics, RectangleF pill, Color fill, float shown, float undoWidth)
    {
        var scale = DpiScale;
        var highContrast = SystemInformation.HighContrast;
        var textLeft = pill.Left + 12F * scale;
        if (_error)
        {
            const float DotSize = 8F;
            var dotScaled = DotSize * scale;
            var dotColor = highContrast ? SystemColors.ControlText : UiMotion.Blend(fill, _theme.StatusDanger, shown);
            graphics.FillEllipse(_paint.Brush(dotColor), textLeft, pill.Top + (pill.Height - dotScaled) / 2F, dotScaled, dotScaled);
            // Text starts after the 8 px dot plus an 8 px gap, both scaled.
            textLeft += dotScaled + 8F * scale;
        }

        var textRight = pill.Right - 12F * scale - undoWidth;
        // The space reserved for Undo can leave no room for the text. The message is then skipped
        // rather than drawn into a negative width.
        if (_message.Length == 0 || textRight <= textLeft)
        {
            return;
        }

        var textColor = highContrast ? SystemColors.ControlText : UiMotion.Blend(fill, _theme.Text, shown);
        AppTypography.DrawText(
            graphics,
            _message,
            _font,
            Rectangle.Round(new RectangleF(textLeft, pill.Top, textRight - textLeft, pill.Height)),
            textColor,
            StringAlignment.Near,
            StringAlignment.Center,
            false,
            true);
    }

    private void PaintUndo(Graphics graphics, RectangleF pill, Color fill, float shown, float undoWidth)
    {
        if (!_undo)
        {
            _undoBounds = RectangleF.Empty;
            return;
        }

        var scale = DpiScale;
        var highContrast = SystemInformation.HighContrast;
        var bounds = new RectangleF(pill.Right - 8F * scale - undoWidth, pill.Top + 4F * scale, undoWidth, pill.Height - 8F * scale);
        // Drawn whenever _undo is set, but clickable only while the message is still visible.
        _undoBounds = UndoAvailable ? bounds : RectangleF.Empty;
        var hover = UiMotion.SmoothStep(_undoHover.Value);
        if (hover > 0F && !highContrast)
        {
            graphics.FillPath(_paint.Brush(UiMotion.Blend(fill, _theme.ButtonHover, hover)), _paint.RoundedPath(bounds, 6F * scale));
        }

        var linkColor = highContrast ? SystemColors.HotTrack : UiMotion.Blend(fill, _theme.AccentIndicator, shown);
        AppTypography.DrawText(graphics, "Undo", _linkFont, Rectangle.Round(bounds), linkColor, StringAlignment.Center, StringAlignment.Center, false, false);
    }

    private void PaintTrack(Graphics graphics, RectangleF pill, Color fill, float shown)
    {
        if (!_busy)
        {
            return;
        }

        var scale = DpiScale;
        var highContrast = SystemInformation.HighContrast;
        var trackRect = new RectangleF(pill.Left + 10F * scale, pill.Bottom - 4F * scale, pill.Width - 20F * scale, 2F * scale);
        _trackBounds = RectangleF.Inflate(trackRect, scale, scale);
        graphics.FillRectangle(_paint.Brush(highContrast ? SystemColors.ControlDark : UiMotion.Blend(fill, _theme.BorderControl, shown)), trackRect);
        var pipColor = highContrast ? SystemColors.Highlight : UiMotion.Blend(fill, _theme.AccentIndicator, shown);
        // Position in a 1.4 s cycle, from 0 to just under 1, taken from the system tick count so
        // every repaint agrees.
        var phase = Environment.TickCount64 % 1_400L / 1_400F;
        var pipWidth = trackRect.Width * 0.3F;
        // The pip travels from one pip-width left of the track to its right end. With a 100 px
        // track the pip is 30 px, and at phase 0.5 its left edge is 130 × 0.5 − 30 = 35 px into
        // the track.
        var pipLeft = trackRect.Left + (trackRect.Width + pipWidth) * phase - pipWidth;
        // Clipping to the track lets the pip slide in and out at the ends. At the very start of
        // the cycle it is empty and not drawn.
        var pip = RectangleF.Intersect(trackRect, new RectangleF(pipLeft, trackRect.Top, pipWidth, trackRect.Height));
        if (!pip.IsEmpty)
        {
            graphics.FillRectangle(_paint.Brush(pipColor), pip);
        }
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        // Hover only counts while Undo is clickable; otherwise the tween returns to 0 and the
        // cursor is reset.
        var over = UndoAvailable && _undoBounds.Contains(eventArgs.Location);
        _undoHover.SetTarget(over ? 1F : 0F);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(eventArgs);
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        _undoHover.SetTarget(0F);
        base.OnMouseLeave(eventArgs);
    }

    protected override void OnMouseClick(MouseEventArgs eventArgs)
    {
        if (eventArgs.Button == MouseButtons.Left && UndoAvailable && _undoBounds.Contains(eventArgs.Location))
        {
            // The toast is hidden and its timer stopped before UndoRequested is raised, so a
            // handler that shows a new message is not overwritten.
            _undo = false;
            _lifetime.Stop();
            _messageVisible = false;
            UpdateShown();
            UndoRequested?.Invoke(this, EventArgs.Empty);
        }

        base.OnMouseClick(eventArgs);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _lifetime.Dispose();
            _busyFrames.Dispose();
            _shown.Dispose();
            _undoHover.Dispose();
            _paint.Dispose();
            _font.Dispose();
            _linkFont.Dispose();
        }

        base.Dispose(disposing);
    }
}
