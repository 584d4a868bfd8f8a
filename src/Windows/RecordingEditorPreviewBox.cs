using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Presents editor frames through a native GPU surface when one is available,
/// and falls back to GDI painting otherwise. An optional transparency checker
/// is drawn beneath the content on both routes.
/// </summary>
internal sealed class RecordingEditorPreviewBox : PictureBox
{
    private readonly RecordingPreviewGpuSurface? _surface;

    public event Action? GpuAvailabilityChanged;

    private const int CheckerCellPixels = 10;
    private static readonly Color LightCell = Color.FromArgb(201, 201, 207);
    private static readonly Color DarkCell = Color.FromArgb(154, 154, 163);

    private TextureBrush? _checkerBrush;
    private bool _showTransparencyChecker;
    private BgraFrame? _gpuFrame;
    private RecordingGpuScene? _gpuScene;
    private Bitmap? _gpuSceneBitmap;
    // Content painted by the base paint path is drawn into this bitmap and
    // uploaded to the GPU surface as an overlay; after the first full upload
    // only dirty regions are uploaded.
    private Bitmap? _overlay;
    private bool _overlayUploaded;
    private bool _overlayHasContent;
    private readonly SolidBrush _transparentBrush = new(Color.Transparent);
    private byte[] _overlayPixels = Array.Empty<byte>();

    public RecordingEditorPreviewBox()
    {
        // Setting this variable to exactly "0" skips creating the GPU surface, so GpuActive stays
        // false and every frame takes the GDI route.
        if (string.Equals(
            Environment.GetEnvironmentVariable("GALDAVIO_VIDEO_PREVIEW_GPU"),
            "0",
            StringComparison.Ordinal))
        {
            return;
        }

        // The surface calls PresentGpu to present and PaintGpuSnapshot when it needs a GDI
        // rendering of the same content.
        _surface = new RecordingPreviewGpuSurface(PresentGpu, PaintGpuSnapshot);
        _surface.AvailabilityChanged += OnGpuAvailabilityChanged;
        Controls.Add(_surface);
    }

    public bool GpuActive => _surface?.Backend is not null;

    /// <summary>
    /// The displayed content's pixel size: the retained GDI image, else the
    /// retained GPU frame/scene. Callers hit-test widget positions in image
    /// space, so the GDI-only size is not enough -- on a GPU-first host the
    /// image is null while the GPU surface draws the frames.
    /// </summary>
    public Size? FrameSize =>
        Image is { } image
            ? image.Size
            : _gpuFrame is not { } frame
                ? _gpuScene is not { } scene ? null : new Size(scene.Width, scene.Height)
                : new Size(frame.Width, frame.Height);

    /// <summary>
    /// The Tilt presenter's retained plate-to-output transform. Scenes without
    /// a Tilt element expose null. Callers invert it to lay a plate-relative
    /// editor widget out on the Tilt element's on-screen surface.
    /// </summary>
    public Matrix4x4? GpuSceneTilt3DPlateToOutput =>
        _gpuScene is not { } scene || scene.Tilt is null
            ? null
            : _surface?.Backend?.LastTilt3DPlateToOutput;

    private Size? GpuContentSize =>
        _gpuFrame is { } gpuFrame
            ? new Size(gpuFrame.Width, gpuFrame.Height)
            : _gpuScene is { } gpuScene
                ? new Size(gpuScene.Width, gpuScene.Height)
                : null;

    /// <summary>
    /// Whether the content is composited over the transparency checker
    /// (GDI route: the checker is painted beneath the image; GPU route: the
    /// backend composites the checker beneath the content).
    /// </summary>
    public bool ShowTransparencyChecker
    {
        get => _showTransparencyChecker;
        set
        {
            if (_showTransparencyChecker == value)
            {
                return;
            }

            _showTransparencyChecker = value;
            Invalidate();
        }
    }

    private void OnGpuAvailabilityChanged()
    {
        // A new or lost backend holds none of the previous overlay, so the next overlay paint must
        // upload the whole client area.
        _overlayUploaded = false;
        RecordingPreviewGpuBackend? backend = _surface!.Backend;
        // When a backend becomes available while GPU content is retained and no GDI image is set,
        // the content is uploaded again so it appears without waiting for a new frame.
        if (backend is not null && (_gpuFrame is not null || _gpuScene is not null) && Image is null)
        {
            try
            {
                if (_gpuFrame is { } frame)
                {
                    backend.UploadFrame(frame);
                }
                else
                {
                    // The rebuild upload passes retained as true, unlike the per-frame path in
                    // PresentGpuScene.
                    backend.UploadScene(_gpuScene!, true);
                }

                PaintGpuOverlay(backend, ClientRectangle);
                _surface.PresentNow();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                _surface.ReportFailure(failure);
            }
        }
        else if (backend is null)
        {
            // Without a backend, retained GPU content has to be drawn by OnPaint through GDI.
            Invalidate();
        }

        GpuAvailabilityChanged?.Invoke();
    }

    /// <summary>
    /// Uploads and presents one frame on the GPU surface.
    /// </summary>
    /// <returns>The content this element previously displayed, which the
    /// caller now owns; or the given frame itself when it could not be
    /// presented.</returns>
    public object? PresentGpuFrame(BgraFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        RecordingPreviewGpuBackend? backend = _surface?.Backend;
        // A GDI image takes precedence over GPU content, so the frame is handed straight back and
        // the caller still owns it.
        if (backend is null || Image is not null)
        {
            return frame;
        }

        try
        {
            backend.UploadFrame(frame);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _surface!.ReportFailure(failure);
            return frame;
        }

        // Retiring happens only after a successful upload, so a failed upload leaves the previous
        // content in place.
        object? retired = TakeGpuContent();
        _gpuFrame = frame;
        PresentGpuContent(backend);
        return retired;
    }

    /// <summary>
    /// Presents a layered preview composition. The scene is retained so on-canvas
    /// handles can be positioned over the same image-space composition.
    /// </summary>
    public object? PresentGpuScene(RecordingGpuScene scene)
    {
        ArgumentNullException.ThrowIfNull(scene);

        RecordingPreviewGpuBackend? backend = _surface?.Backend;
        if (backend is null || Image is not null)
        {
            return scene;
        }

        try
        {
            backend.UploadScene(scene, retained: false);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _surface!.ReportFailure(failure);
            return scene;
        }

        object? retired = TakeGpuContent();
        _gpuScene = scene;
        PresentGpuContent(backend);
        return retired;
    }

    private object? TakeGpuContent()
    {
        // Only one of frame or scene is retained at a time; the cached GDI rendering of a scene
        // belongs to that scene and is disposed with it.
        object? retired = _gpuFrame ?? (object?)_gpuScene;
        _gpuFrame = null;
        _gpuScene = null;
        _gpuSceneBitmap?.Dispose();
        _gpuSceneBitmap = null;
        return retired;
    }

    // Presents immediately; when the surface cannot present now, a repaint is
    // requested instead.
    private void PresentGpuContent(RecordingPreviewGpuBackend backend)
    {
        try
        {
            PaintGpuOverlay(backend, ClientRectangle);
            if (!_surface!.PresentNow())
            {
                Invalidate();
            }
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            _surface!.ReportFailure(failure);
        }
    }

    /// <summary>Hides the GPU content; the caller releases the returned
    /// source.</summary>
    public object? ReleaseGpuFrame()
    {
        object? gpuFrame = TakeGpuContent();
        if (_surface is not null)
        {
            // The backend is cleared and the surface hidden, so paint falls back to the PictureBox
            // path.
            _surface.Backend?.ClearFrame();
            if (_surface.Visible)
            {
                _surface.Hide();
            }
        }

        return gpuFrame;
    }

    /// <summary>
    /// Independent CPU snapshot of what the preview displays: a retained
    /// GDI image (clone), else a scene rendered for GDI, else the session frame
    /// as a new premultiplied bitmap.
    /// </summary>
    public Bitmap? CreateFrameSnapshot()
    {
        // Image precedence matches FrameSize: the GDI image first, then the scene, then the frame.
        // A scene rendering that returns null falls through to the frame.
        return Image is Bitmap image
            ? (Bitmap)image.Clone()
            : _gpuScene?.CreateBitmap()
            ?? (_gpuFrame is not { } frame ? null : CreatePremultipliedBitmap(frame));
    }

    public static unsafe Bitmap CreatePremultipliedBitmap(BgraFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        Bitmap bitmap = new(frame.Width, frame.Height, PixelFormat.Format32bppPArgb);
        try
        {
            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, frame.Width, frame.Height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppPArgb);
            try
            {
                // BGRA is 4 bytes per pixel and the source rows are tightly packed, whereas the
                // bitmap stride may be padded; for example, width 1,000 gives 4,000 source bytes
                // per row. Copying row by row respects both layouts.
                int rowBytes = frame.Width * 4;
                ReadOnlySpan<byte> source = frame.BgraPixels.Span;
                for (int row = 0; row < frame.Height; row++)
                {
                    // The bytes are copied unchanged into a premultiplied format, so the frame's
                    // BGRA data has to be premultiplied already.
                    source.Slice(row * rowBytes, rowBytes)
                        .CopyTo(new Span<byte>((void*)(data.Scan0 + (row * data.Stride)), rowBytes));
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        _surface?.BeginInitialize();
    }

    protected override void OnClientSizeChanged(EventArgs e)
    {
        base.OnClientSizeChanged(e);
        // While the surface is hidden, a resize retries initialisation, for example after a client
        // size of zero.
        if (_surface is not null && !_surface.Visible)
        {
            _surface.BeginInitialize();
        }
    }

    /// <summary>
    /// GPU rendering applies only when the surface is visible, has a backend, has content to show,
    /// and no GDI image overrides it.
    /// </summary>
    private bool GpuShowing => _surface is { Visible: true, Backend: not null }
                               && (_gpuFrame is not null || _gpuScene is not null)
                               && Image is null;

    // On the GPU route the surface owns the client area, so the background
    // is not erased. With a retained image, or before the backend is ready,
    // this falls back to the base behavior.
    protected override void OnPaintBackground(PaintEventArgs pevent)
    {
        if (GpuShowing)
        {
            return;
        }

        base.OnPaintBackground(pevent);
    }

    // GPU route: repaint the overlay and present. GPU content without a
    // showing surface: the GDI checker and frame. Otherwise: the retained
    // image over its own checker.
    protected override void OnPaint(PaintEventArgs pe)
    {
        ArgumentNullException.ThrowIfNull(pe);

        if (GpuShowing)
        {
            try
            {
                // On the GPU route the PictureBox's own painting becomes the overlay, so only the
                // clipped region is redrawn and uploaded.
                PaintGpuOverlay(_surface!.Backend!, pe.ClipRectangle);
                _surface.PresentNow();
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                _surface.ReportFailure(failure);
            }

            return;
        }

        if (Image is null && (_gpuFrame is not null || _gpuScene is not null))
        {
            // The base paint call draws content painted on top over the GDI-rendered frame.
            PaintFrameGdi(pe.Graphics);
            base.OnPaint(pe);
            return;
        }

        Image? image = Image;
        if (image is not null && _showTransparencyChecker)
        {
            Rectangle rect = ResolveImageRectangle(image.Width, image.Height);
            if (rect.Width > 0 && rect.Height > 0)
            {
                PaintChecker(pe.Graphics, rect);
            }
        }

        base.OnPaint(pe);
    }

    private void PresentGpu(RecordingPreviewGpuBackend backend)
    {
        // Without GPU content the image rectangle is empty.
        RectangleF imageRect = GpuContentSize is { } size
            ? ResolveImageRectangle(size.Width, size.Height)
            : RectangleF.Empty;
        backend.Present(ClientSize, imageRect, _showTransparencyChecker);
    }

    private void PaintGpuOverlay(RecordingPreviewGpuBackend backend, Rectangle dirty)
    {
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
        {
            return;
        }

        // The overlay bitmap always matches the client size. Recreating it drops the previous
        // upload, so the next upload is a full one.
        if (_overlay is null || _overlay.Size != ClientSize)
        {
            _overlay?.Dispose();
            _overlay = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
            _overlayUploaded = false;
            _overlayHasContent = false;
        }

        if (!_overlayUploaded)
        {
            dirty = ClientRectangle;
        }

        dirty.Intersect(ClientRectangle);
        if (dirty.IsEmpty)
        {
            return;
        }

        bool incremental;
        using (Graphics graphics = Graphics.FromImage(_overlay))
        {
            graphics.SetClip(dirty);
            // SourceCopy with a transparent brush clears the dirty area to zero alpha. SourceOver
            // would blend onto the old pixels and leave them in place.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.FillRectangle(_transparentBrush, dirty);
            graphics.CompositingMode = CompositingMode.SourceOver;
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            using PaintEventArgs overlayArgs = new(graphics, dirty);
            base.OnPaint(overlayArgs);
        }

        // Uploading only the dirty region requires that the backend already holds a full overlay.
        incremental = _overlayUploaded && backend.HasOverlay;
        // Scanning the whole bitmap lets an empty overlay be hidden rather than composited.
        _overlayHasContent = OverlayHasContent(_overlay);
        if (!_overlayHasContent)
        {
            if (backend.HasOverlay)
            {
                backend.HideOverlay();
            }

            // After hiding, the next non-empty overlay is uploaded in full.
            _overlayUploaded = false;
            return;
        }

        Rectangle uploadRect = incremental ? dirty : ClientRectangle;
        backend.UploadOverlay(
            ReadOverlayPixels(_overlay, uploadRect),
            incremental ? new ImagePixelRect(uploadRect.Left, uploadRect.Top, uploadRect.Right, uploadRect.Bottom) : null);
        _overlayUploaded = true;
    }

    private static unsafe bool OverlayHasContent(Bitmap overlay)
    {
        BitmapData data = overlay.LockBits(
            new Rectangle(Point.Empty, overlay.Size),
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppPArgb);

        try
        {
            for (int row = 0; row < data.Height; row++)
            {
                ReadOnlySpan<uint> pixels = new((void*)(data.Scan0 + (row * data.Stride)), data.Width);
                if (pixels.IndexOfAnyExcept(0u) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            overlay.UnlockBits(data);
        }
    }

    private BgraFrame ReadOverlayPixels(Bitmap overlay, Rectangle region)
    {
        int rowBytes = region.Width * 4;
        int bytes = checked(rowBytes * region.Height);
        // The buffer only grows and is reused, so the returned frame views shared memory that the
        // next call overwrites.
        if (_overlayPixels.Length < bytes)
        {
            _overlayPixels = new byte[bytes];
        }

        BitmapData data = overlay.LockBits(region, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int row = 0; row < region.Height; row++)
            {
                Marshal.Copy(data.Scan0 + (row * data.Stride), _overlayPixels, row * rowBytes, rowBytes);
            }
        }
        finally
        {
            overlay.UnlockBits(data);
        }

        // Only the first bytes of the buffer belong to this region; any tail left from a larger
        // earlier region is excluded.
        return new BgraFrame(_overlayPixels.AsMemory(0, bytes), region.Width, region.Height);
    }

    private void PaintFrameGdi(Graphics graphics)
    {
        graphics.Clear(BackColor);
        if (GpuContentSize is not { } size)
        {
            return;
        }

        Rectangle rect = ResolveImageRectangle(size.Width, size.Height);
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        if (_showTransparencyChecker)
        {
            PaintChecker(graphics, rect);
        }

        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        if (_gpuScene is { } scene)
        {
            // The scene's bitmap is built once and cached until TakeGpuContent replaces or
            // releases the scene. Frames, by contrast, are converted on every paint.
            _gpuSceneBitmap ??= scene.CreateBitmap();
            graphics.DrawImage(_gpuSceneBitmap, rect);
            return;
        }

        using var bitmap = CreatePremultipliedBitmap(_gpuFrame!);
        graphics.DrawImage(bitmap, rect);
    }

    // Paint callback of the GPU surface: draws the content and the overlay
    // with GDI.
    private void PaintGpuSnapshot(Graphics graphics)
    {
        if (_gpuFrame is not null || _gpuScene is not null)
        {
            PaintFrameGdi(graphics);
        }
        else
        {
            graphics.Clear(BackColor);
        }

        if (_overlay is not null && _overlayHasContent)
        {
            // The overlay is client-sized, so it is drawn unscaled at the origin.
            graphics.DrawImageUnscaled(_overlay, 0, 0);
        }
    }

    private Rectangle ResolveImageRectangle(int imageWidth, int imageHeight)
    {
        // Fit-inside scaling keeps the aspect ratio and centres the image. For example, a
        // 1920×1080 image in an 800×600 client scales by 0.4167 to 800×450, placed at (0, 75).
        // Dimensions of zero are treated as 1 to avoid dividing by zero.
        double scale = Math.Min(
            ClientSize.Width / (double)Math.Max(1, imageWidth),
            ClientSize.Height / (double)Math.Max(1, imageHeight));
        int width = (int)Math.Round(imageWidth * scale);
        int height = (int)Math.Round(imageHeight * scale);
        return new Rectangle(
            (ClientSize.Width - width) / 2,
            (ClientSize.Height - height) / 2,
            width,
            height);
    }

    private void PaintChecker(Graphics graphics, Rectangle rect)
    {
        _checkerBrush ??= CreateCheckerBrush();
        GraphicsState state = graphics.Save();
        try
        {
            graphics.SetClip(rect);
            // Translating the brush aligns the checker pattern to the image corner, not to the
            // client origin.
            graphics.TranslateTransform(rect.Left, rect.Top);
            graphics.FillRectangle(_checkerBrush, 0, 0, rect.Width, rect.Height);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private static TextureBrush CreateCheckerBrush()
    {
        using Bitmap tile = new(CheckerCellPixels * 2, CheckerCellPixels * 2, PixelFormat.Format24bppRgb);
        using Graphics tileGraphics = Graphics.FromImage(tile);
        using SolidBrush lightBrush = new(LightCell);
        using SolidBrush darkBrush = new(DarkCell);
        tileGraphics.FillRectangle(lightBrush, 0, 0, tile.Width, tile.Height);
        // The tile is two cells square, with dark cells on the diagonal; tiling it produces
        // alternating 10-pixel cells.
        tileGraphics.FillRectangle(darkBrush, 0, 0, CheckerCellPixels, CheckerCellPixels);
        tileGraphics.FillRectangle(darkBrush, CheckerCellPixels, CheckerCellPixels, CheckerCellPixels, CheckerCellPixels);
        return new TextureBrush(tile, WrapMode.Tile);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _checkerBrush?.Dispose();
            _checkerBrush = null;
            _overlay?.Dispose();
            _overlay = null;
            _gpuSceneBitmap?.Dispose();
            _gpuSceneBitmap = null;
            _transparentBrush.Dispose();
        }

        base.Dispose(disposing);
    }
}
