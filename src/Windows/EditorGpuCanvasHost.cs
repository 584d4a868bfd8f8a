using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// A child window over the editor canvas that shows the canvas through
/// <see cref="D3D11EditorRenderBackend"/>. It stays hidden until a device and swap chain exist;
/// when none can be made, or a frame fails, it raises <see cref="Fallback"/>, hides for good and
/// the canvas paints itself with GDI again. It passes the pointer through to the canvas below
/// and keeps the CPU copies the backend draws from: which preview bitmap is on the card and
/// what of it changed, the premultiplied overlay the selection chrome is drawn into, and the
/// stage surface the form paints.
/// </summary>
internal sealed class EditorGpuCanvasHost : Control
{
    private const int WmNcHitTest = 0x0084;
    private const int HtTransparent = -1;
    private const int MaximumTextureSide = 16384;
    private readonly Action<EditorGpuCanvasHost, D3D11EditorRenderBackend, Rectangle> _paint;
    private readonly Action<Graphics> _paintCompatibility;
    private D3D11EditorRenderBackend? _backend;
    private bool _failed;
    private Bitmap? _uploadedPreview;
    private Rectangle _previewDirty;
    private (Bitmap Bitmap, BgraFrame Pixels)? _pendingPixels;
    private Bitmap? _overlay;
    private bool _overlayStale = true;
    private Bitmap? _compatibility;
    private bool _stageStale = true;

    public EditorGpuCanvasHost(
        Action<EditorGpuCanvasHost, D3D11EditorRenderBackend, Rectangle> paint,
        Action<Graphics> paintCompatibility)
    {
        _paint = paint ?? throw new ArgumentNullException(nameof(paint));
        _paintCompatibility = paintCompatibility ?? throw new ArgumentNullException(nameof(paintCompatibility));
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.Opaque, true);
        SetStyle(ControlStyles.Selectable | ControlStyles.OptimizedDoubleBuffer, false);
        TabStop = false;
        Visible = false;
        AccessibleRole = AccessibleRole.Graphic;
    }

    /// <summary>Raised when the GPU path starts or stops.</summary>
    public event Action? AvailabilityChanged;

    /// <summary>Raised once when the GPU path is given up; the canvas paints with GDI from then on.</summary>
    public event Action? Fallback;

    /// <summary>Paints the stage surface (the canvas backdrop) the scene is drawn on.</summary>
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Action<Graphics>? PaintGlassStage { get; set; }

    public bool IsAvailable => _backend is not null;

    /// <summary>
    /// Whether the canvas is presented through a composition swap chain under a transparent GDI
    /// layer. This host presents into its own window, so it never is.
    /// </summary>
    public bool Composition => false;

    /// <summary>
    /// Makes the device and swap chain once the host has a size; does nothing when it already
    /// runs or has fallen back.
    /// </summary>
    public void BeginInitialize()
    {
        if (_backend is not null || _failed || IsDisposed || Width <= 0 || Height <= 0)
        {
            return;
        }

        var backend = D3D11EditorRenderBackend.TryCreate(Handle, Width, Height, out string? failure);
        if (backend is null)
        {
            UiWorkJournal.Report("editor-gpu-canvas", new NotSupportedException(failure ?? "editor-gpu-unavailable"));
            _failed = true;
            Fallback?.Invoke();
            return;
        }

        _backend = backend;
        _overlayStale = true;
        _stageStale = true;
        Dock = DockStyle.Fill;
        Visible = true;
        BringToFront();
        AvailabilityChanged?.Invoke();
        Invalidate();
    }

    /// <summary>The theme or the glass state changed: the stage is painted again for the next frame.</summary>
    public void SyncComposition()
    {
        _stageStale = true;
        Invalidate();
    }

    /// <summary>
    /// Keeps <paramref name="pixels"/> (already premultiplied by <see cref="PrepareUploadPixels"/>)
    /// as the upload for <paramref name="bitmap"/>, so showing it copies no pixels on the UI thread.
    /// </summary>
    public void SetPreviewPixels(Bitmap bitmap, BgraFrame? pixels)
    {
        _pendingPixels = pixels is null ? null : (bitmap, pixels);
        if (!ReferenceEquals(bitmap, _uploadedPreview))
        {
            _previewDirty = Rectangle.Empty;
        }

        Invalidate();
    }

    /// <summary>
    /// <paramref name="clone"/> is a pixel-for-pixel copy of <paramref name="source"/>: when the
    /// source is what the card shows, the clone counts as uploaded too.
    /// </summary>
    public void AdoptPreviewClone(Bitmap? source, Bitmap? clone)
    {
        if (source is null || clone is null)
        {
            return;
        }

        if (ReferenceEquals(source, _uploadedPreview) && _previewDirty.IsEmpty)
        {
            _uploadedPreview = clone;
        }

        if (_pendingPixels is { } pending && ReferenceEquals(pending.Bitmap, source))
        {
            _pendingPixels = (clone, pending.Pixels);
        }
    }

    /// <summary>Part of the uploaded preview bitmap was drawn over; only that part is copied again.</summary>
    public void MarkPreviewDirty(Bitmap bitmap, Rectangle dirty)
    {
        if (!ReferenceEquals(bitmap, _uploadedPreview) || dirty.IsEmpty)
        {
            return;
        }

        _previewDirty = _previewDirty.IsEmpty ? dirty : Rectangle.Union(_previewDirty, dirty);
        Invalidate();
    }

    /// <summary>Brings the preview texture up to date with <paramref name="preview"/>.</summary>
    public void UploadPreview(D3D11EditorRenderBackend backend, Bitmap? preview)
    {
        if (preview is null)
        {
            return;
        }

        if (_pendingPixels is { } pending && ReferenceEquals(pending.Bitmap, preview)
            && pending.Pixels.Width == preview.Width && pending.Pixels.Height == preview.Height)
        {
            backend.UploadPreview(pending.Pixels);
            _pendingPixels = null;
            _uploadedPreview = preview;
            _previewDirty = Rectangle.Empty;
            return;
        }

        if (ReferenceEquals(preview, _uploadedPreview) && backend.PreviewSize == preview.Size)
        {
            if (_previewDirty.IsEmpty)
            {
                return;
            }

            var dirty = Rectangle.Intersect(_previewDirty, new Rectangle(Point.Empty, preview.Size));
            _previewDirty = Rectangle.Empty;
            if (!dirty.IsEmpty)
            {
                CopyPremultiplied(preview, dirty, (pixels, stride) => backend.UpdatePreview(pixels, stride, dirty));
            }

            return;
        }

        var whole = new Rectangle(Point.Empty, preview.Size);
        CopyPremultiplied(preview, whole, (pixels, stride) => backend.UploadPreview(pixels, stride, preview.Size));
        _uploadedPreview = preview;
        _previewDirty = Rectangle.Empty;
    }

    /// <summary>
    /// Draws the selection and gesture chrome into the overlay: the dirty part is cleared,
    /// <paramref name="draw"/> paints clipped to it, and that part is copied to the card.
    /// </summary>
    public void PaintOverlay(D3D11EditorRenderBackend backend, Rectangle dirty, Action<Graphics> draw)
    {
        var client = new Rectangle(Point.Empty, ClientSize);
        if (client.IsEmpty)
        {
            return;
        }

        if (_overlay is null || _overlay.Size != client.Size)
        {
            _overlay?.Dispose();
            _overlay = new Bitmap(client.Width, client.Height, PixelFormat.Format32bppPArgb);
            _overlayStale = true;
        }

        if (_overlayStale)
        {
            dirty = client;
            _overlayStale = false;
        }

        dirty.Intersect(client);
        if (dirty.IsEmpty)
        {
            return;
        }

        using (var graphics = Graphics.FromImage(_overlay))
        {
            graphics.SetClip(dirty);
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            using (var clear = new SolidBrush(Color.Transparent))
            {
                graphics.FillRectangle(clear, dirty);
            }

            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            draw(graphics);
        }

        var overlay = _overlay;
        CopyPremultiplied(overlay, dirty, (pixels, stride) => backend.UpdateOverlay(pixels, stride, overlay.Size, dirty));
    }

    public void HideOverlay(D3D11EditorRenderBackend backend)
    {
        backend.HideOverlay();
        _overlayStale = true;
    }

    /// <summary>Paints the whole canvas with GDI and shows that frame on the card instead of the scene.</summary>
    public void PaintCompatibility(D3D11EditorRenderBackend backend, Action<Graphics> paint)
    {
        var client = new Rectangle(Point.Empty, ClientSize);
        if (client.IsEmpty)
        {
            return;
        }

        if (_compatibility is null || _compatibility.Size != client.Size)
        {
            _compatibility?.Dispose();
            _compatibility = new Bitmap(client.Width, client.Height, PixelFormat.Format32bppPArgb);
        }

        using (var graphics = Graphics.FromImage(_compatibility))
        {
            paint(graphics);
        }

        var compatibility = _compatibility;
        CopyPremultiplied(compatibility, client, (pixels, stride) => backend.UploadCompatibility(pixels, stride, compatibility.Size));
    }

    /// <summary>
    /// A premultiplied copy of straight-alpha BGRA pixels for the card, made on a worker; null
    /// when the frame is empty, shorter than its size says, or larger than a texture can be.
    /// </summary>
    public static BgraFrame? PrepareUploadPixels(ReadOnlyMemory<byte> bgraPixels, int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumTextureSide || height > MaximumTextureSide)
        {
            return null;
        }

        int length = checked(width * height * 4);
        if (bgraPixels.Length < length)
        {
            return null;
        }

        var source = bgraPixels.Span;
        var premultiplied = new byte[length];
        for (int index = 0; index < length; index += 4)
        {
            int alpha = source[index + 3];
            premultiplied[index + 3] = (byte)alpha;
            if (alpha == 255)
            {
                premultiplied[index] = source[index];
                premultiplied[index + 1] = source[index + 1];
                premultiplied[index + 2] = source[index + 2];
            }
            else if (alpha != 0)
            {
                premultiplied[index] = (byte)((source[index] * alpha + 127) / 255);
                premultiplied[index + 1] = (byte)((source[index + 1] * alpha + 127) / 255);
                premultiplied[index + 2] = (byte)((source[index + 2] * alpha + 127) / 255);
            }
        }

        return new BgraFrame(premultiplied, width, height);
    }

    protected override void WndProc(ref Message m)
    {
        // The pointer belongs to the canvas underneath, which the form listens to.
        if (m.Msg == WmNcHitTest)
        {
            m.Result = HtTransparent;
            return;
        }

        base.WndProc(ref m);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        _overlayStale = true;
        _stageStale = true;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (_backend is not { } backend)
        {
            _paintCompatibility(e.Graphics);
            return;
        }

        try
        {
            UploadStage(backend);
            _paint(this, backend, e.ClipRectangle);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            UiWorkJournal.Report("editor-gpu-paint", exception);
            GiveUp();
            _paintCompatibility(e.Graphics);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _backend?.Dispose();
            _backend = null;
            _overlay?.Dispose();
            _overlay = null;
            _compatibility?.Dispose();
            _compatibility = null;
            _pendingPixels = null;
            _uploadedPreview = null;
        }

        base.Dispose(disposing);
    }

    private void UploadStage(D3D11EditorRenderBackend backend)
    {
        if (!_stageStale || PaintGlassStage is not { } paintStage || ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        _stageStale = false;
        using var stage = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(stage))
        {
            paintStage(graphics);
        }

        CopyPremultiplied(stage, new Rectangle(Point.Empty, stage.Size),
            (pixels, stride) => backend.UploadStage(pixels, stride, stage.Size));
    }

    private void GiveUp()
    {
        _backend?.Dispose();
        _backend = null;
        _failed = true;
        _uploadedPreview = null;
        _pendingPixels = null;
        Visible = false;
        AvailabilityChanged?.Invoke();
        Fallback?.Invoke();
    }

    private static void CopyPremultiplied(Bitmap bitmap, Rectangle region, Action<nint, int> upload)
    {
        var data = bitmap.LockBits(region, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            upload(data.Scan0, data.Stride);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
