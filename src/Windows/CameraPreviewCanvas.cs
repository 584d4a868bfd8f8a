/*
 * Paints a 16:9 stage and the camera frame clipped to its overlay shape, placed by the compositor
 * from the current options. A 33 ms UI timer polls the camera session, copies a frame only when
 * its generation changes, and repaints on every tick. An option change records the last painted
 * rectangle, and painting then moves from it to the new target over 180 ms with an ease-out.
 * Dragging writes the camera's stage-relative place back as Custom bounds and raises
 * OptionsChanged on every move. StopRenderingAsync and Dispose set a flag that makes later ticks
 * leave the session alone.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using GaldaVio.Core;
using GaldaVio.Imaging;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace GaldaVio.Windows;

/// <summary>
/// The camera preview's stage: a 16:9 stand-in for the recorded screen with the live camera drawn
/// where the overlay options put it, in its shape and mirrored as set. Option changes glide to
/// the new place; dragging the camera makes its position Custom.
/// </summary>
internal sealed class CameraPreviewCanvas : Control
{
    private const int FrameIntervalMilliseconds = 33;
    private const double AnimationMilliseconds = 180;

    private readonly RecordingCameraSession _session;
    private readonly EditorThemePalette _theme;
    private readonly WinFormsTimer _timer;
    /// <summary>
    /// Grows when a larger frame arrives and is never shrunk.
    /// </summary>
    private byte[] _pixels = [];
    private Bitmap? _frame;
    /// <summary>
    /// −1 marks that no frame has been copied yet.
    /// </summary>
    private long _frameGeneration = -1;
    private RectangleF _from;
    /// <summary>
    /// The rectangle last painted; it is the start of a glide, the drag hit test and the drag
    /// origin.
    /// </summary>
    private RectangleF _current;
    private DateTime _animationStart;
    private bool _animating;
    /// <summary>
    /// Non-null only during a left-button drag that began on the camera.
    /// </summary>
    private Point? _dragStart;
    private RectangleF _dragOrigin;
    private bool _stopped;

    public CameraPreviewCanvas(RecordingCameraSession session, RecordingCameraOptions options, EditorThemePalette theme)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        _theme = theme ?? throw new ArgumentNullException(nameof(theme));
        // Kept normalized, so the equality check in AnimateOptions compares like with like.
        Options = (options ?? throw new ArgumentNullException(nameof(options))).Normalize();
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleName = "Camera preview";
        _timer = new WinFormsTimer { Interval = FrameIntervalMilliseconds };
        _timer.Tick += (_, _) => OnFrameTick();
        _timer.Start();
    }

    /// <summary>Raised when the options change, by a drag or by AnimateOptions.</summary>
    public event Action<RecordingCameraOptions>? OptionsChanged;

    public RecordingCameraOptions Options { get; private set; }

    /// <summary>Moves the camera to the place the new options give, over a short glide.</summary>
    public void AnimateOptions(RecordingCameraOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        var normalized = options.Normalize();
        // The options are a record, so == compares values; an unchanged set neither restarts the
        // glide nor raises OptionsChanged.
        if (normalized == Options) return;
        _from = _current;
        Options = normalized;
        _animationStart = DateTime.UtcNow;
        // Before the first paint _current is empty, so the camera simply appears at its target
        // with no glide.
        _animating = !_from.IsEmpty;
        OptionsChanged?.Invoke(Options);
        Invalidate();
    }

    /// <summary>Stops drawing; completes once no tick can touch the camera session again.</summary>
    public Task StopRenderingAsync()
    {
        // With no handle there is nothing to marshal to; the flag alone makes any later tick
        // return at once.
        if (IsDisposed || !IsHandleCreated)
        {
            _stopped = true;
            return Task.CompletedTask;
        }

        // Continuations of awaiters are kept from running inline inside the UI callback.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            // The stop runs on the UI thread, where the ticks run, so none is in flight after it.
            BeginInvoke(() =>
            {
                _stopped = true;
                _timer.Stop();
                completion.TrySetResult();
            });
        }
        catch (InvalidOperationException)
        {
            _stopped = true;
            completion.TrySetResult();
        }

        return completion.Task;
    }

    private void OnFrameTick()
    {
        if (_stopped) return;
        // The info is read first to size the buffer; the copy may deliver a newer frame, and its
        // info replaces this one.
        if (_session.TryGetLatestFrameInfo(out var info) && info.Generation != _frameGeneration)
        {
            // checked makes a stride × height that overflows throw instead of sizing the buffer
            // wrongly.
            var bytes = checked(info.Stride * info.Height);
            if (_pixels.Length < bytes) _pixels = new byte[bytes];
            if (_session.TryCopyLatestFrame(_pixels, out info))
            {
                _frameGeneration = info.Generation;
                UpdateBitmap(info);
            }
        }

        // Repaints on every tick, even without a new frame; this is also what drives the glide
        // animation forward.
        Invalidate();
    }

    private void UpdateBitmap(RecordingCameraFrameInfo info)
    {
        // The bitmap is reused unless the frame size changed.
        if (_frame is null || _frame.Width != info.Width || _frame.Height != info.Height)
        {
            _frame?.Dispose();
            _frame = new Bitmap(info.Width, info.Height, PixelFormat.Format32bppRgb);
        }

        var data = _frame.LockBits(new Rectangle(0, 0, info.Width, info.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var row = 0; row < info.Height; row++)
            {
                // Rows are copied one at a time because the session's stride and the bitmap's
                // stride can differ. Only width × 4 bytes per row are copied, and Format32bppRgb
                // ignores the fourth byte.
                System.Runtime.InteropServices.Marshal.Copy(_pixels, row * info.Stride, data.Scan0 + row * data.Stride, info.Width * 4);
            }
        }
        finally
        {
            _frame.UnlockBits(data);
        }
    }

    /// <summary>The 16:9 stage rectangle centred in the control with a small margin.</summary>
    private RectangleF Stage()
    {
        var margin = 16f;
        var width = Math.Max(1f, ClientSize.Width - margin * 2);
        var height = Math.Max(1f, ClientSize.Height - margin * 2);
        // Example: a client of 800×500 leaves 768×468, scale = min(48, 52) = 48, so the stage is
        // 768×432 placed at (16, 34).
        var scale = Math.Min(width / 16f, height / 9f);
        var stageWidth = 16f * scale;
        var stageHeight = 9f * scale;
        return new RectangleF((ClientSize.Width - stageWidth) / 2f, (ClientSize.Height - stageHeight) / 2f, stageWidth, stageHeight);
    }

    private RectangleF Target(RectangleF stage)
    {
        // Before the first frame, 16×9 stands in for the camera's aspect.
        var cameraWidth = _frame?.Width ?? 16;
        var cameraHeight = _frame?.Height ?? 9;
        var stageWidth = Math.Max(1, (int)stage.Width);
        var stageHeight = Math.Max(1, (int)stage.Height);
        // The compositor works in stage pixels, so its result is offset by the stage origin.
        var rect = new RecordingCameraCompositor(Options).ResolveDestination(stageWidth, stageHeight, cameraWidth, cameraHeight);
        return new RectangleF(stage.Left + rect.Left, stage.Top + rect.Top, rect.Width, rect.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(_theme.PanelBottom);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        var stage = Stage();
        using (var stageBrush = new LinearGradientBrush(stage, _theme.CanvasTop, _theme.CanvasBottom, LinearGradientMode.Vertical))
        {
            graphics.FillRectangle(stageBrush, stage);
        }

        using (var border = new Pen(_theme.Border))
        {
            graphics.DrawRectangle(border, stage.X, stage.Y, stage.Width, stage.Height);
        }

        var target = Target(stage);
        // The target is what is painted unless a glide is in progress.
        _current = target;
        if (_animating)
        {
            // Example: 90 ms into a glide gives t = 0.5, so eased = 1 − 0.5³ = 0.875, and the
            // rectangle is 87.5% of the way to the target.
            var t = Math.Clamp((DateTime.UtcNow - _animationStart).TotalMilliseconds / AnimationMilliseconds, 0, 1);
            // Ease-out cubic: fast start, soft landing.
            var eased = (float)(1 - Math.Pow(1 - t, 3));
            _current = new RectangleF(
                _from.X + (target.X - _from.X) * eased,
                _from.Y + (target.Y - _from.Y) * eased,
                _from.Width + (target.Width - _from.Width) * eased,
                _from.Height + (target.Height - _from.Height) * eased);
            // Once t reaches 1 the glide ends, and later paints go straight to the target.
            _animating = t < 1;
        }

        using var shape = ShapePath(_current);
        var state = graphics.Save();
        graphics.SetClip(shape);
        if (_frame is not null)
        {
            DrawFrame(graphics, _current);
        }
        else
        {
            using var placeholder = new SolidBrush(_theme.Card);
            graphics.FillRectangle(placeholder, _current);
            TextRenderer.DrawText(graphics, StatusText(), Font, Rectangle.Round(_current), _theme.MutedText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        // The clip is restored before the outline is drawn, so the outline is not cut in half by
        // its own shape.
        graphics.Restore(state);
        using var outline = new Pen(Focused ? _theme.Accent : Color.FromArgb(200, Color.White), Focused ? 2f : 1.5f);
        graphics.DrawPath(outline, shape);
    }

    private string StatusText()
    {
        // A reported failure message takes priority over the status text.
        if (_session.TryGetFailure(out var failure)) return failure.Message;
        return _session.Status == RecordingCameraStatus.Starting ? "Starting camera…" : "Camera unavailable";
    }

    /// <summary>Cover-fits the camera frame into the rectangle, mirrored when asked.</summary>
    private void DrawFrame(Graphics graphics, RectangleF destination)
    {
        var frame = _frame!;
        // Cover fit. Example: a 200×200 destination and a 1280×720 frame give scale = max(0.156,
        // 0.278) = 0.278, so a centred 720×720 source starting at x 280 is drawn.
        var scale = Math.Max(destination.Width / frame.Width, destination.Height / frame.Height);
        var sourceWidth = destination.Width / scale;
        var sourceHeight = destination.Height / scale;
        var source = new RectangleF((frame.Width - sourceWidth) / 2f, (frame.Height - sourceHeight) / 2f, sourceWidth, sourceHeight);
        if (Options.MirrorHorizontal)
        {
            var state = graphics.Save();
            // Mirrors about the destination's vertical centre, mapping x to (Left + Right) − x, so
            // the destination lands on itself flipped.
            graphics.TranslateTransform(destination.Left + destination.Right, 0);
            graphics.ScaleTransform(-1, 1);
            graphics.DrawImage(frame, destination, source, GraphicsUnit.Pixel);
            graphics.Restore(state);
        }
        else
        {
            graphics.DrawImage(frame, destination, source, GraphicsUnit.Pixel);
        }
    }

    private GraphicsPath ShapePath(RectangleF rect)
    {
        var path = new GraphicsPath();
        switch (Options.Shape)
        {
            case RecordingCameraShape.Circle:
                path.AddEllipse(rect);
                break;
            case RecordingCameraShape.RoundedRectangle:
                // The radius is at least 1, and the diameter is capped at the shorter side so the
                // four arcs never pass the rectangle.
                var radius = (float)Math.Max(1, Math.Min(rect.Width, rect.Height) * Options.RoundedCornerFraction);
                var diameter = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
                path.AddArc(rect.Left, rect.Top, diameter, diameter, 180, 90);
                path.AddArc(rect.Right - diameter, rect.Top, diameter, diameter, 270, 90);
                path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0, 90);
                path.AddArc(rect.Left, rect.Bottom - diameter, diameter, diameter, 90, 90);
                path.CloseFigure();
                break;
            default:
                path.AddRectangle(rect);
                break;
        }

        return path;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // The hit test uses the painted rectangle; a fullscreen camera cannot be dragged.
        if (e.Button == MouseButtons.Left && _current.Contains(e.Location) &&
            Options.PositionPreset != RecordingCameraPositionPreset.Fullscreen)
        {
            _dragStart = e.Location;
            _dragOrigin = _current;
            // The glide stops so the drag starts from the rectangle on screen.
            _animating = false;
            Capture = true;
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart is not { } start) return;
        var stage = Stage();
        var left = Math.Clamp(_dragOrigin.X + e.X - start.X, stage.Left, stage.Right - _dragOrigin.Width);
        var top = Math.Clamp(_dragOrigin.Y + e.Y - start.Y, stage.Top, stage.Bottom - _dragOrigin.Height);
        // The dragged place becomes the custom bounds, as shares of the stage.
        var bounds = new RecordingCameraNormalizedRect(
            (left - stage.Left) / stage.Width,
            (top - stage.Top) / stage.Height,
            _dragOrigin.Width / stage.Width,
            _dragOrigin.Height / stage.Height);
        // The size stays that of the drag origin; only the position changes before Normalize.
        Options = (Options with { PositionPreset = RecordingCameraPositionPreset.Custom, CustomBounds = bounds }).Normalize();
        OptionsChanged?.Invoke(Options);
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        _dragStart = null;
        // Any button release ends a drag and releases the mouse capture.
        Capture = false;
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        Invalidate();
    }

    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        Invalidate();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Set before the timer and frame are disposed, so OnFrameTick returns at once if it
            // runs again.
            _stopped = true;
            _timer.Dispose();
            _frame?.Dispose();
        }

        base.Dispose(disposing);
    }
}
