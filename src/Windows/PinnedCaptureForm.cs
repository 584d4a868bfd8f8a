/*
 * Shows a captured bitmap in its own topmost window, whose client size is the image size times
 * _zoom. The constructor picks the first zoom and position from the work area under the pointer.
 * The wheel and the menu's actual size both go through SetZoom, which resizes the window about an
 * anchor point, and left-button drags move the window by mouse deltas. Handle creation and
 * destruction register the window with ScreenCaptureExclusion and release it again.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// A pinned image: a borderless, topmost window that shows the image at its own pixel size
/// (shrunk to fit the work area), moves by dragging, zooms with the mouse wheel, copies with
/// Ctrl+C and closes with Esc, a double-click or its menu. The window owns the bitmap.
/// </summary>
internal sealed class PinnedCaptureForm : Form
{
    /// <summary>
    /// These are the zoom limits SetZoom clamps to; each wheel notch multiplies or divides the zoom
    /// by ZoomStep.
    /// </summary>
    private const float MinimumZoom = 0.1f;
    private const float MaximumZoom = 4f;
    private const float ZoomStep = 1.1f;

    private readonly Bitmap _image;
    private readonly ContextMenuStrip _menu = new();
    private float _zoom = 1f;
    private Point _dragOrigin;
    private bool _dragging;

    public PinnedCaptureForm(Bitmap image)
    {
        _image = image ?? throw new ArgumentNullException(nameof(image));
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        KeyPreview = true;
        StartPosition = FormStartPosition.Manual;
        Text = "GaldaVio Pro pinned capture";
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);

        // The pin opens under the pointer at its pixel size, shrunk to fit 80 % of the work area.
        Rectangle workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Example: a 3000x2000 image on a 1920x1040 work area gives min(1536/3000, 832/2000) =
        // 0.416, so the pin opens at 1248x832. A small image keeps a zoom of 1.
        float fit = Math.Min(1f, Math.Min(workArea.Width * 0.8f / Math.Max(1, image.Width), workArea.Height * 0.8f / Math.Max(1, image.Height)));
        _zoom = Math.Max(MinimumZoom, fit);
        Size size = ScaledSize();
        // The window is centred on the pointer and clamped inside the work area. Math.Max keeps
        // the range valid when the window is larger than the area, which pins it to the left or
        // top edge.
        Location = new Point(
            Math.Clamp(Cursor.Position.X - size.Width / 2, workArea.Left, Math.Max(workArea.Left, workArea.Right - size.Width)),
            Math.Clamp(Cursor.Position.Y - size.Height / 2, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - size.Height)));
        ClientSize = size;

        _menu.Items.Add("Copy", null, (_, _) => CopyImage());
        _menu.Items.Add("Actual size", null, (_, _) => SetZoom(1f, new Point(ClientSize.Width / 2, ClientSize.Height / 2)));
        _menu.Items.Add("Close", null, (_, _) => Close());
        ContextMenuStrip = _menu;
    }

    /// <summary>
    /// Neither side drops below 16 pixels, so a tiny image at 0.1 zoom still leaves a window to
    /// grab.
    /// </summary>
    private Size ScaledSize() => new(
        Math.Max(16, (int)Math.Round(_image.Width * _zoom)),
        Math.Max(16, (int)Math.Round(_image.Height * _zoom)));

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // A pin follows the "Hide GaldaVio windows from screenshots and recordings" setting.
        ScreenCaptureExclusion.TryApplyApplicationWindow(Handle);
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        ScreenCaptureExclusion.ReleaseApplicationWindow(Handle);
        base.OnHandleDestroyed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Bicubic smooths a shrunk image, while at a zoom of 1 or above nearest neighbour keeps
        // enlarged pixels as hard squares.
        e.Graphics.InterpolationMode = _zoom < 1f ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
        e.Graphics.DrawImage(_image, new Rectangle(Point.Empty, ClientSize));
        using var border = new Pen(Color.FromArgb(96, 0, 0, 0));
        e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        _dragging = true;
        _dragOrigin = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_dragging) return;
        // The mouse position is in client coordinates of a window that moves along with it, so
        // adding the offset from the press point keeps that point under the pointer.
        Location = new Point(Left + e.X - _dragOrigin.X, Top + e.Y - _dragOrigin.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragging = false;
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
        base.OnMouseDoubleClick(e);
        if (e.Button == MouseButtons.Left) Close();
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        // Each notch zooms by 10 %, about the point under the pointer.
        float notches = e.Delta / 120f;
        // Delta is 120 per notch, so one notch down gives 1.1^-1.
        SetZoom(_zoom * MathF.Pow(ZoomStep, notches), e.Location);
    }

    private void SetZoom(float zoom, Point anchor)
    {
        zoom = Math.Clamp(zoom, MinimumZoom, MaximumZoom);
        // This skips a resize when the clamp leaves the zoom unchanged at a limit.
        if (Math.Abs(zoom - _zoom) < 0.0001f) return;
        float ratio = zoom / _zoom;
        _zoom = zoom;
        Size size = ScaledSize();
        // The image point under the anchor stays under it.
        int left = Left + anchor.X - (int)Math.Round(anchor.X * ratio);
        int top = Top + anchor.Y - (int)Math.Round(anchor.Y * ratio);
        Bounds = new Rectangle(left, top, size.Width, size.Height);
        Invalidate();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // KeyPreview lets these keys reach the form whichever control has focus.
        if (e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            Close();
            return;
        }
        if (e.Control && e.KeyCode == Keys.C)
        {
            e.Handled = true;
            CopyImage();
            return;
        }
        base.OnKeyDown(e);
    }

    private void CopyImage()
    {
        try
        {
            // A busy clipboard raises ExternalException, which is reported here rather than passed
            // up.
            Clipboard.SetImage(_image);
        }
        catch (ExternalException exception)
        {
            UiWorkJournal.Report("pinned-capture-copy", exception);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _menu.Dispose();
            // The window owns the bitmap, so it is freed with the form.
            _image.Dispose();
        }
        base.Dispose(disposing);
    }
}
