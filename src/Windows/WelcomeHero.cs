/*
 * A welcome banner control that paints either a graph-paper scene with fading ink strokes drawn by
 * moving the mouse, or, in glass themes, a cached picture of that scene under a draggable lens
 * droplet driven by a spring. Mouse moves feed StampCurve, which draws quadratic segments into the
 * current stroke bitmap. FinishStroke crops that bitmap into the stroke list, and the fade timer
 * later ages those strokes out. PlayEntrance reveals the title and subtitle and then a signature
 * underline, which goes through the same StampCurve path, switched to the signature bitmap by
 * _paintingSignature. In glass mode the spring loop and the idle wobble loop repaint the droplet,
 * and ComposeScene rebuilds the composite only when it is stale or while the reveals are still
 * running.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed class WelcomeHero : Control
{
    /// <summary>
    /// Paper fills the grid background and also tints the glow behind the text. The two grid colors
    /// are for minor lines and for every fourth, major, line.
    /// </summary>
    private static readonly Color Paper = Color.FromArgb(232, 230, 223);
    private static readonly Color GridMinor = Color.FromArgb(214, 216, 214);
    private static readonly Color GridMajor = Color.FromArgb(196, 201, 202);

    private readonly Color _ink = Color.FromArgb(30, 30, 30);
    /// <summary>
    /// Stroke and signature ink, replaced by the theme accent in SetTheme.
    /// </summary>
    private Color _paintColor = Color.FromArgb(220, 40, 60);
    /// <summary>
    /// Cached grid bitmap at control size; OnResize drops it and EnsurePaper rebuilds it on the
    /// next paint.
    /// </summary>
    private Bitmap? _paper;
    /// <summary>
    /// Reveal fractions from 0 to 1, set by PlayEntrance and read by DrawRevealed to fade the text
    /// in and lift it into place.
    /// </summary>
    private float _titleReveal;
    private float _subtitleReveal;
    private string _subtitle = string.Empty;
    private Color _surface;
    private Font? _titleFont;
    private Font? _subtitleFont;
    /// <summary>
    /// DPI the fonts were built for; setting it to 0 forces EnsureFonts to rebuild them.
    /// </summary>
    private int _fontDpi;
    private bool _glass;

    /// <summary>
    /// Full-size bitmap of the stroke in progress. _currentBounds is the union of the areas stamped
    /// so far, used by FinishStroke to crop. _currentTicks is the time of the last stamp, which is
    /// where fading starts.
    /// </summary>
    private Bitmap? _current;
    private Rectangle _currentBounds;
    private long _currentTicks;
    /// <summary>
    /// Finished strokes, oldest first, capped at 48 in FinishStroke.
    /// </summary>
    private readonly List<PaintedStroke> _strokes = [];
    /// <summary>
    /// Polls every 250 ms to close idle strokes and drop expired ones.
    /// </summary>
    private readonly System.Windows.Forms.Timer _fadeTimer = new() { Interval = 250 };
    /// <summary>
    /// A stroke stays fully visible for 8400 ms (10000 minus 1600), then fades out over 1600 ms.
    /// </summary>
    private const int StrokeLifeMs = 10000;
    private const int StrokeFadeMs = 1600;
    /// <summary>
    /// Last pointer sample and last midpoint. Each segment runs from the previous midpoint to the
    /// new midpoint, with the sample as its control point.
    /// </summary>
    private System.Drawing.PointF? _last;
    private System.Drawing.PointF? _lastMid;
    private long _lastTicks;
    /// <summary>
    /// Running ink length and eased pen width; both are reset at the start of each stroke.
    /// </summary>
    private float _strokeLength;
    private float _width;
    private UiAnimation? _fadeLoop;

    private Bitmap? _signature;
    /// <summary>
    /// While this is true, StampCurve draws into _signature instead of _current and leaves the
    /// mouse-stroke timing alone.
    /// </summary>
    private bool _paintingSignature; private UiAnimation? _signatureLoop, _signatureDelay;

    // Magnet physics.
    private PointF _blob, _blobVelocity, _blobTarget, _grab;
    /// <summary>
    /// _blobPlaced stops PlaceBlob from moving the droplet back once it has a position.
    /// </summary>
    private bool _dragging, _blobPlaced;
    private UiAnimation? _springLoop;
    /// <summary>
    /// Measures the real time between spring steps.
    /// </summary>
    private readonly Stopwatch _springClock = new();
    private readonly GlassDropletLens _droplet = new();
    /// <summary>
    /// Cached render of the paper scene that the droplet draws over; _compositeFresh false forces a
    /// redraw.
    /// </summary>
    private Bitmap? _composite;
    private bool _compositeFresh;
    /// <summary>
    /// Time fed to the droplet for its wobble. It is started once and never reset.
    /// </summary>
    private readonly Stopwatch _idleClock = new();
    private UiAnimation? _idleLoop;

    public WelcomeHero()
    {
        // The control paints every pixel itself with double buffering, and it repaints the whole
        // control on resize.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        TabStop = false;
        Cursor = Cursors.Cross;
        _fadeTimer.Tick += (_, _) => TickFades();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // StartIdleWobble needs a handle, so the wobble can first begin here.
        StartIdleWobble();
    }

    /// <summary>
    /// Marking the composite stale makes glass mode redraw the new subtitle.
    /// </summary>
    public string Subtitle { get => _subtitle; set { _subtitle = value; _compositeFresh = false; Invalidate(); } }

    /// <summary>
    /// Looks up the theme by id, ignoring case; an unknown id counts as not glass. Glass mode gets
    /// the default cursor, because dragging the droplet replaces ink painting.
    /// </summary>
    public void SetTheme(string themeId, Color surface, Color accent)
    {
        _surface = surface;
        _paintColor = accent;
        _glass = GaldaVioThemeCatalog.Themes
            .FirstOrDefault(theme => string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase))
            ?.IsGlass ?? false;
        Cursor = _glass ? Cursors.Default : Cursors.Cross;
        _compositeFresh = false;
        if (_glass) StartIdleWobble();
        // Forces EnsureFonts to rebuild the fonts even at an unchanged DPI.
        _fontDpi = 0;
        EnsureFonts();
        Invalidate();
    }

    private void EnsureFonts()
    {
        // Fonts are rebuilt only when one is missing or the DPI has changed. They are 52 pt and 13
        // pt, each multiplied by the font scale.
        if (_titleFont is not null && _subtitleFont is not null && _fontDpi == DeviceDpi) return;
        _titleFont?.Dispose();
        _subtitleFont?.Dispose();
        float scale = DpiLayout.FontScale(this);
        _titleFont = AppTypography.CreateHeading(52 * scale, GraphicsUnit.Point);
        _subtitleFont = AppTypography.CreateLabel(13 * scale, GraphicsUnit.Point);
        _fontDpi = DeviceDpi;
    }

    public void PlayEntrance()
    {
        // With motion turned off, the text appears at once. The signature is not played on this
        // path.
        if (!UiMotion.Enabled)
        {
            _titleReveal = _subtitleReveal = 1;
            Invalidate();
            return;
        }

        UiAnimation.Run(this, 760, MotionEasing.Emphasized, value => { _titleReveal = value; Invalidate(); });
        // An empty 220 ms animation acts as a delay, so the subtitle starts rising while the title
        // is still moving.
        UiAnimation.Run(this, 220, MotionEasing.Linear, _ => { }, () =>
        {
            if (IsDisposed) return;
            UiAnimation.Run(this, 640, MotionEasing.Emphasized, value => { _subtitleReveal = value; Invalidate(); });
        });
        // Cancelling any pending delay keeps repeated calls from queueing two signatures.
        _signatureDelay?.Cancel();
        _signatureDelay = UiAnimation.Run(this, 620, MotionEasing.Linear, _ => { }, () => PlaySignature(820));
    }

    public void ReplaySignature() { PlaySignature(560); }

    private void PlaySignature(int durationMs)
    {
        // The signature bitmap and text measuring need a nonzero size.
        if (IsDisposed || Width <= 0 || Height <= 0) return;

        _signatureLoop?.Cancel(); _signature?.Dispose();
        _signature = null;
        float scale = DeviceDpi / 96f;
        if (_glass)
        {
            // Glass themes throw the droplet in instead of drawing an underline. It starts 1.6
            // radii past the right edge, moving left at 1400 DIP/s, and the spring pulls it to 74%
            // across and 52% down.
            _blobPlaced = true;
            PointF target = new(Width * 0.74f, Height * 0.52f);
            if (!UiMotion.MovementEnabled)
            {
                _blob = _blobTarget = target;
                _blobVelocity = PointF.Empty;
                Invalidate();
                return;
            }
            float radius = BlobRadius;
            _blob = new PointF(Width + radius * 1.6f, Height * 0.46f);
            _blobVelocity = new PointF(-1400f * scale, 120f * scale);
            _blobTarget = target;
            StartSpring();
            return;
        }
        EnsureFonts();
        RectangleF block;
        // This runs outside painting, so a temporary Graphics does the text measuring.
        using (Graphics measure = CreateGraphics()) block = TextBlock(measure, scale);
        // The underline starts 6 DIP left of the text and 12 below it, and ends 34 DIP right and 6
        // below. Its control point sits 19 DIP below the middle, so the line sags. With the block
        // bottom at 100 and scale 1, the y values are 112, 106 and 119.
        var start = new PointF(block.Left - 6f * scale, block.Bottom + 12f * scale);
        var end = new PointF(block.Right + 34f * scale, block.Bottom + 6f * scale);
        var bow = new PointF((start.X + end.X) / 2f, block.Bottom + 19f * scale);

        // The bitmap covers the whole control, so it is drawn at 0,0 like the paper.
        _signature = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        // Resets width and length, so the underline tapers in like a fresh stroke.
        ResetStroke();
        // The fraction of the curve already stamped, so each animation callback carries on from
        // where the last one stopped.
        float painted = 0;
        PointF? last = null;
        PointF? lastMid = null;

        // Quadratic Bézier through start, bow and end at parameter t.
        PointF Point(float t)
        {
            float mt = 1 - t;
            return new PointF(
                mt * mt * start.X + 2 * mt * t * bow.X + t * t * end.X,
                mt * mt * start.Y + 2 * mt * t * bow.Y + t * t * end.Y);
        }

        void Paint(float progress)
        {
            // Progress maps onto 64 sample steps; for example, progress 0.5 gives step 32.
            int target = (int)Math.Round(Math.Clamp(progress, 0f, 1f) * 64);
            for (int step = (int)Math.Round(painted * 64); step <= target; step++)
            {
                PointF point = Point(step / 64f);
                if (last is null)
                {
                    last = point;
                    lastMid = point;
                    continue;
                }

                PointF mid = new((last.Value.X + point.X) / 2f, (last.Value.Y + point.Y) / 2f);
                float length = Distance(lastMid!.Value, last.Value) + Distance(last.Value, mid);
                // The last 42% of the curve is faked as faster. Speed rises from 0.75 to 3.35
                // along a smoothstep, and elapsed time is length divided by speed. In StampCurve
                // the target width then goes from 9 − 0.75 × 1.6 = 7.8 DIP down to the 4.5 DIP
                // floor, so the tail thins out.
                float t = Math.Clamp((step / 64f - 0.58f) / 0.42f, 0f, 1f);
                float speed = 0.75f + t * t * (3 - 2 * t) * 2.6f;
                // The finally block clears the flag even if a stamp throws; otherwise later mouse
                // strokes would go into the signature.
                _paintingSignature = true;
                try
                {
                    StampCurve(lastMid.Value, last.Value, mid, (long)Math.Max(1f, length / speed));
                }
                finally
                {
                    _paintingSignature = false;
                }

                lastMid = mid;
                last = point;
            }

            // Math.Max keeps the painted fraction from moving backward.
            painted = Math.Max(painted, target / 64f);
            Invalidate();
        }

        // OnResize passes 1 to redraw at once. The completion callback paints to 1, so the full
        // curve is always finished.
        if (!UiMotion.Enabled || durationMs <= 1) Paint(1);
        else _signatureLoop = UiAnimation.Run(this, durationMs, MotionEasing.Emphasized, Paint, () => Paint(1));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics graphics = e.Graphics;
        float scale = DeviceDpi / 96f;
        EnsurePaper(scale);

        if (_glass)
        {
            // ComposeScene refreshes the cached scene; the droplet is then drawn over it inside
            // the rounded clip.
            ComposeScene(scale);
            // Clearing to the surface color fills the corners outside the rounded clip.
            graphics.Clear(_surface);
            RectangleF rect0 = new(0, 0, Width, Height);
            using GraphicsPath clip0 = GaldaVioSurfacePanel.CreateRoundedPath(rect0, 14 * scale);
            SmoothGraphics.ClipRounded(graphics, rect0, 14 * scale, g =>
            {
                if (_composite is not null) g.DrawImageUnscaled(_composite, 0, 0);
                DrawDroplet(g, scale);
            });
            DrawEdge(graphics, clip0, scale);
            return;
        }

        graphics.Clear(_surface);
        RectangleF rect = new(0, 0, Width, Height);
        using GraphicsPath clip = GaldaVioSurfacePanel.CreateRoundedPath(rect, 14 * scale);
        // One timestamp per paint, so every stroke fades against the same clock.
        long now = Environment.TickCount64;
        SmoothGraphics.ClipRounded(graphics, rect, 14 * scale, g => DrawLayers(g, scale, now));
        DrawEdge(graphics, clip, scale);
    }

    private void DrawLayers(Graphics g, float scale, long now)
    {
        // Layer order is paper, finished strokes, current stroke, text glow, signature and text.
        // Because the glow sits above the ink, strokes under the title are washed out.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (_paper is not null) g.DrawImageUnscaled(_paper, 0, 0);
        foreach (var stroke in _strokes)
            DrawFaded(g, stroke.Image, stroke.Origin, StrokeOpacity(now - stroke.LastTicks));
        if (_current is not null) DrawFaded(g, _current, Point.Empty, StrokeOpacity(now - _currentTicks));
        DrawSafeArea(g, scale);
        if (_signature is not null) g.DrawImageUnscaled(_signature, 0, 0);
        DrawText(g, scale);
    }

    // Smoothly held, then a zero-slope ease out to zero.
    private static float StrokeOpacity(long ageMs)
    {
        // Age 9200 ms gives t = (9200 − 8400) / 1600 = 0.5, a smoothstep of 0.5 and an opacity of
        // 0.5. Any age up to 8400 ms gives 1.
        float t = Math.Clamp((ageMs - (StrokeLifeMs - StrokeFadeMs)) / (float)StrokeFadeMs, 0, 1);
        return 1f - (t * t * (3 - 2 * t));
    }

    private static void DrawFaded(Graphics g, Bitmap image, Point origin, float opacity)
    {
        if (opacity <= 0.003f) return;
        // Fast path most frames take: draw the cached bitmap as-is.
        if (opacity >= 0.997f) { g.DrawImageUnscaled(image, origin); return; }
        using var attributes = new ImageAttributes();
        // A new ColorMatrix is the identity, so only the alpha scale changes.
        attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity });
        g.DrawImage(image, new Rectangle(origin, image.Size), 0, 0, image.Width, image.Height,
            GraphicsUnit.Pixel, attributes);
    }

    private RectangleF TextBlock(Graphics g, float scale)
    {
        // The block starts 30 DIP from the left and 13% of the height down. Its width is the wider
        // of the two lines, and its height is the title line height plus 2 DIP plus the subtitle
        // height. Callers must have called EnsureFonts first.
        float left = 30 * scale;
        float top = Height * 0.13f;
        SizeF title = g.MeasureString("GaldaVio Pro", _titleFont!);
        SizeF subtitle = g.MeasureString(_subtitle, _subtitleFont!);
        float width = Math.Max(title.Width, subtitle.Width);
        return new RectangleF(left, top, width, _titleFont!.GetHeight(g) + 2 * scale + subtitle.Height);
    }

    private void DrawSafeArea(Graphics g, float scale)
    {
        EnsureFonts();
        RectangleF text = TextBlock(g, scale);
        // A soft paper-colored ellipse, 70 DIP wider and 34 DIP taller on each side than the text.
        // It is nearly opaque at the center (alpha 242) and fades to clear at the rim. FocusScales
        // keep a flatter solid core.
        RectangleF cutout = RectangleF.Inflate(text, 70 * scale, 34 * scale);
        using GraphicsPath path = new();
        path.AddEllipse(cutout);
        using PathGradientBrush brush = new(path)
        {
            CenterColor = Color.FromArgb(242, Paper),
            SurroundColors = [Color.FromArgb(0, Paper)],
            FocusScales = new PointF(0.62f, 0.42f)
        };
        g.FillPath(brush, path);
    }

    private void DrawText(Graphics g, float scale)
    {
        EnsureFonts();
        RectangleF block = TextBlock(g, scale);
        DrawRevealed(g, "GaldaVio Pro", _titleFont!, block.X, block.Y,
            _titleReveal, 14 * scale, _ink);
        // The subtitle sits 2 DIP right of the title's left edge and below the title line. It uses
        // ink at alpha 150 and rises 10 DIP instead of 14.
        DrawRevealed(g, _subtitle, _subtitleFont!, block.X + 2 * scale,
            block.Y + _titleFont!.GetHeight(g) + 2 * scale, _subtitleReveal,
            10 * scale, Color.FromArgb(150, _ink));
    }

    private static void DrawEdge(Graphics g, GraphicsPath clip, float scale)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using Pen border = new(Color.FromArgb(40, 0, 0, 0), Math.Max(1, scale));
        g.DrawPath(border, clip);
    }

    private void EnsurePaper(float scale)
    {
        // Rebuilds only when the size differs from the cached bitmap; a zero size skips building.
        if (Width <= 0 || Height <= 0 || (_paper is not null && _paper.Size == Size)) return;
        _paper?.Dispose();
        _paper = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        using Graphics g = Graphics.FromImage(_paper);
        g.Clear(Paper);
        // Lines every 16 DIP, never closer than 8 px. Each fourth line (n % 4 == 3) is major, so
        // at scale 1 the line at 64 is major.
        float step = Math.Max(8, 16 * scale);
        using Pen minor = new(GridMinor, Math.Max(1, scale * 0.8f));
        using Pen major = new(GridMajor, Math.Max(1, scale));
        int n = 0;
        for (float x = step; x < Width; x += step, n++) g.DrawLine(n % 4 == 3 ? major : minor, x, 0, x, Height);
        n = 0;
        for (float y = step; y < Height; y += step, n++) g.DrawLine(n % 4 == 3 ? major : minor, 0, y, Width, y);
        // Faint red margin, like tracing paper's.
        using Pen margin = new(Color.FromArgb(120, 214, 96, 96), Math.Max(1, scale));
        g.DrawLine(margin, 14 * scale, 0, 14 * scale, Height);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_glass) { GlassMouseMove(e); return; }
        long now = Environment.TickCount64;
        var point = new PointF(e.X, e.Y);
        // The first sample, or a pause longer than 160 ms, closes the old stroke and starts a new
        // one. That sample only seeds the curve and draws nothing.
        if (_last is null || now - _lastTicks > 160)
        {
            FinishStroke();
            BeginStroke();
            _last = point;
            _lastMid = point;
            _lastTicks = now;
            return;
        }

        // Joining midpoints, with the raw sample as control, keeps consecutive segments
        // tangent-continuous.
        PointF mid = new((_last.Value.X + point.X) / 2f, (_last.Value.Y + point.Y) / 2f);
        StampCurve(_lastMid ?? _last.Value, _last.Value, mid, now - _lastTicks);
        _lastMid = mid;
        _last = point;
        _lastTicks = now;
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (!_glass) FinishStroke();
        // Clearing the last sample makes re-entry start a new stroke rather than join across the
        // gap.
        _last = null;
    }

    private void ResetStroke()
    {
        _strokeLength = 0;
        _width = 0;
    }

    private void BeginStroke()
    {
        ResetStroke();
        // At zero size no bitmap is made, and StampCurve then draws nothing until the next stroke.
        if (Width <= 0 || Height <= 0) return;
        _current?.Dispose();
        _current = new Bitmap(Width, Height, PixelFormat.Format32bppPArgb);
        _currentBounds = Rectangle.Empty;
        _currentTicks = Environment.TickCount64;
    }

    private void FinishStroke()
    {
        if (_current is null) return;
        // Crops to the stamped area clipped to the bitmap. A stroke that never stamped is dropped.
        Rectangle bounds = Rectangle.Intersect(_currentBounds, new Rectangle(Point.Empty, _current.Size));
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            Bitmap image = _current.Clone(bounds, PixelFormat.Format32bppPArgb);
            _strokes.Add(new PaintedStroke(image, bounds.Location, _currentTicks));
            // Past 48 strokes the oldest is disposed and removed.
            if (_strokes.Count > 48)
            {
                _strokes[0].Image.Dispose();
                _strokes.RemoveAt(0);
            }
            _fadeTimer.Start();
        }
        _current.Dispose();
        _current = null;
    }

    private void StampCurve(PointF start, PointF control, PointF end, long elapsedMs)
    {
        // The target bitmap is chosen by _paintingSignature; without one there is nothing to draw.
        Bitmap? target = _paintingSignature ? _signature : _current;
        if (target is null) return;

        // Fixed-size steps, independent of how fast the mouse moved this
        // frame.
        float scale = DeviceDpi / 96f;
        float length = Distance(start, control) + Distance(control, end);
        if (length < 0.5f) return;

        // Speed is in pixels per millisecond. The target width goes from 9 DIP at rest down to 4.5
        // DIP at about 2.8 px/ms and above.
        float speed = length / Math.Max(1f, elapsedMs);
        float target_ = Math.Clamp(9f - speed * 1.6f, 4.5f, 9f) * scale;

        using Graphics g = Graphics.FromImage(target);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.CompositingQuality = CompositingQuality.HighQuality;

        const float step = 2.5f;
        // A 20 DIP curve at scale 1 gives 8 steps.
        int steps = Math.Max(1, (int)(length / (step * scale)));
        PointF previous = start;
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            float mt = 1 - t;
            var point = new PointF(
                mt * mt * start.X + 2 * mt * t * control.X + t * t * end.X,
                mt * mt * start.Y + 2 * mt * t * control.Y + t * t * end.Y);
            StampStep(g, previous, point, speed, target_, scale);
            previous = point;
        }
        if (!_paintingSignature)
        {
            _currentTicks = Environment.TickCount64;
        }

        // The quadratic curve stays inside the box of its three points. Padding by the pen width
        // plus 8 DIP covers the round caps, so only that box is repainted.
        int pad = (int)Math.Ceiling(_width + 8 * scale);
        var bounds = Rectangle.FromLTRB(
            (int)Math.Min(start.X, Math.Min(control.X, end.X)) - pad,
            (int)Math.Min(start.Y, Math.Min(control.Y, end.Y)) - pad,
            (int)Math.Max(start.X, Math.Max(control.X, end.X)) + pad,
            (int)Math.Max(start.Y, Math.Max(control.Y, end.Y)) + pad);
        if (!_paintingSignature)
        {
            _currentBounds = _currentBounds.IsEmpty ? bounds : Rectangle.Union(_currentBounds, bounds);
        }
        Invalidate(bounds);
    }

    // Width eases toward the target and tapers in over the first 22 DIP of
    // ink.
    private void StampStep(Graphics g, PointF from, PointF to, float speed, float target, float scale)
    {
        // Each step moves the width 20% toward the target: with a target of 9, the width goes 0,
        // 1.8, 3.24 and so on. The taper starts at 45% of that width, and the pen is never thinner
        // than 1 px.
        float vx = to.X - from.X, vy = to.Y - from.Y;
        float distance = MathF.Sqrt(vx * vx + vy * vy);
        if (distance < 0.01f) return;
        _strokeLength += distance;
        _width += (target - _width) * 0.2f;
        float startWeight = 0.45f + 0.55f
            * SmoothStep(Math.Clamp(_strokeLength / (22 * scale), 0f, 1f));
        using Pen pen = new(_paintColor, Math.Max(1f, _width * startWeight))
        {
            StartCap = LineCap.Round,
            EndCap = LineCap.Round,
            LineJoin = LineJoin.Round
        };
        g.DrawLine(pen, from, to);
    }

    // Smooth-step ease in and out.
    private static float SmoothStep(float t) => t * t * (3 - 2 * t);

    private void TickFades()
    {
        long now = Environment.TickCount64;
        // Closes a stroke when the pointer rests inside the control, using the same 160 ms gap as
        // OnMouseMove.
        if (_current is not null && now - _lastTicks > 160 && _last is not null)
        {
            FinishStroke();
            _last = null;
        }

        // Walking backward keeps the indices valid while expired strokes are removed.
        for (int i = _strokes.Count - 1; i >= 0; i--)
            if (now - _strokes[i].LastTicks >= StrokeLifeMs)
            {
                _strokes[i].Image.Dispose();
                _strokes.RemoveAt(i);
                Invalidate();
            }

        if (_strokes.Count == 0 && _current is null) { _fadeTimer.Stop(); return; }
        // The 250 ms ticks are too coarse for fading, so while any stroke is fading a 1600 ms
        // animation repaints every frame. Only one such animation runs at a time.
        if (_strokes.Any(stroke =>
                now - stroke.LastTicks > StrokeLifeMs - StrokeFadeMs)
            && _fadeLoop?.IsRunning != true)
            _fadeLoop = UiAnimation.Run(this, StrokeFadeMs, MotionEasing.Linear,
                _ => Invalidate(), null);
    }

    /// <summary>
    /// A cropped stroke image, where it goes, and the time of its last stamp, which drives its
    /// fade.
    /// </summary>
    private sealed class PaintedStroke
    {
        public PaintedStroke(Bitmap image, Point origin, long lastTicks)
        {
            Image = image;
            Origin = origin;
            LastTicks = lastTicks;
        }

        public Bitmap Image { get; }
        public Point Origin { get; }
        public long LastTicks { get; set; }
    }

    /// <summary>
    /// The droplet radius is 44 DIP.
    /// </summary>
    private float BlobRadius => 44f * DeviceDpi / 96f;

    private void PlaceBlob()
    {
        // The droplet is placed lazily at 70% across and 52% down once the control has a width.
        if (_blobPlaced || Width <= 0) return;
        _blob = _blobTarget = new PointF(Width * 0.7f, Height * 0.52f);
        _blobPlaced = true;
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!_glass || e.Button != MouseButtons.Left) return;
        PlaceBlob();
        var point = new PointF(e.X, e.Y);
        // Grab anywhere on the ball keeps its position; grabbing the paper
        // beside it still lifts the ball, centered under the pointer.
        _grab = Distance(point, _blob) <= BlobRadius * 1.2f
            ? new PointF(_blob.X - point.X, _blob.Y - point.Y)
            : PointF.Empty;
        _dragging = true;
        _blobTarget = new PointF(point.X + _grab.X, point.Y + _grab.Y);
        // Capturing the mouse keeps moves arriving while the pointer is outside the control.
        Capture = true;
        StartSpring();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // The spring keeps settling after release, because StartSpring's completion checks again.
        _dragging = false;
        Capture = false;
    }

    private void GlassMouseMove(MouseEventArgs e)
    {
        PlaceBlob();
        var point = new PointF(e.X, e.Y);
        // The cursor hints whether the pointer is over the droplet or dragging it.
        Cursor = _dragging ? Cursors.SizeAll
            : Distance(point, _blob) <= BlobRadius ? Cursors.Hand : Cursors.Default;
        if (!_dragging) return;
        // While dragging, the target is kept 0.6 radii inside every edge.
        float margin = BlobRadius * 0.6f;
        _blobTarget = new PointF(Math.Clamp(point.X + _grab.X, margin, Width - margin),
            Math.Clamp(point.Y + _grab.Y, margin, Height - margin));
        StartSpring();
    }

    // Critically damped spring, frame-interval independent: integrate with
    // the real elapsed dt each frame, capped so a stall can't launch it.
    private void StartSpring()
    {
        // Only one spring loop runs at a time. Each run lasts 1200 ms and restarts while dragging
        // or until the droplet is within 0.3 px of its target and slower than 4 px/s.
        if (_springLoop is { IsRunning: true }) return;
        _springClock.Restart();
        _springLoop = UiAnimation.Run(this, 1200, MotionEasing.Linear, _ => StepSpring(),
            () =>
            {
                if (IsDisposed) return;
                if (_dragging || Distance(_blob, _blobTarget) > 0.3f
                    || Length(_blobVelocity) > 4f) StartSpring();
                // Settled: IdleLoop sees no animation in flight and resumes
                // its subtle continuous wobble.
            });
    }

    private void StepSpring()
    {
        // dt is capped at 1/30 s, so a long stall cannot throw the droplet.
        float dt = Math.Clamp((float)_springClock.Elapsed.TotalSeconds, 0, 1f / 30);
        _springClock.Restart();
        if (dt <= 0) return;

        // Critical damping for stiffness 170 is 2√170 ≈ 26.1, so damping 26 settles with almost no
        // overshoot.
        const float stiffness = 170, damping = 26;
        float ax = stiffness * (_blobTarget.X - _blob.X) - damping * _blobVelocity.X;
        float ay = stiffness * (_blobTarget.Y - _blob.Y) - damping * _blobVelocity.Y;
        // Velocity is updated first and position then uses the new velocity.
        _blobVelocity = new PointF(_blobVelocity.X + ax * dt, _blobVelocity.Y + ay * dt);
        _blob = new PointF(_blob.X + _blobVelocity.X * dt, _blob.Y + _blobVelocity.Y * dt);
        Invalidate();
    }

    private void ComposeScene(float scale)
    {
        if (Width <= 0 || Height <= 0) return;

        // A size change makes a new bitmap and marks the scene stale.
        if (_composite is null || _composite.Size != Size)
        {
            _composite?.Dispose();
            _composite = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            _compositeFresh = false;
        }
        else if (_compositeFresh && _titleReveal >= 1 && _subtitleReveal >= 1)
        {
            return;
        }

        using Graphics g = Graphics.FromImage(_composite);
        g.Clear(Paper);
        DrawLayers(g, scale, Environment.TickCount64);
        _compositeFresh = true;
    }

    private void DrawDroplet(Graphics g, float scale)
    {
        if (_composite is null) return;
        PlaceBlob();
        // With movement turned off, the droplet's wobble is set to 0.
        _droplet.Wobble = UiMotion.MovementEnabled ? 1 : 0;
        _droplet.Draw(g, _composite, _blob, BlobRadius, _blobVelocity,
            (float)_idleClock.Elapsed.TotalSeconds, scale);
    }

    // A quiet loop whenever the magnet isn't mid-transition (drag, settle).
    private void StartIdleWobble()
    {
        // Runs only for glass themes, a live control with a handle, and movement turned on.
        if (!_glass || IsDisposed || !IsHandleCreated || !UiMotion.MovementEnabled) return;
        if (_idleLoop is { IsRunning: true }) return; // already looping
        if (!_idleClock.IsRunning) _idleClock.Start();
        // Loops in 4000 ms runs, restarting itself from its completion callback. Frames are
        // skipped while the spring is animating, and otherwise only the droplet's cover area is
        // repainted.
        _idleLoop = UiAnimation.Run(this, 4000, MotionEasing.Linear, _ =>
        {
            if (_springLoop is { IsRunning: true }) return;
            Invalidate(GlassDropletLens.CoverBounds(_blob, BlobRadius, DeviceDpi / 96f));
        }, () => StartIdleWobble());
    }

    private static float Distance(PointF a, PointF b) =>
        MathF.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    private static float Length(PointF v) => MathF.Sqrt(v.X * v.X + v.Y * v.Y);

    private static void DrawRevealed(Graphics g, string text, Font font, float x, float y,
        float reveal, float rise, Color color)
    {
        if (reveal <= 0 || string.IsNullOrEmpty(text)) return;
        // Alpha and lift both follow reveal: at 0.5 with a 14 DIP rise, the text is half as opaque
        // and 7 DIP low.
        int alpha = (int)(Math.Clamp(reveal, 0f, 1f) * color.A);
        float offset = (1f - reveal) * rise;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using var brush = new SolidBrush(Color.FromArgb(alpha, color));
        g.DrawString(text, font, brush, x, y + offset);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Drops the grid so the next paint rebuilds it at the new size.
        _paper?.Dispose();
        _paper = null;
        // The underline's position depends on the text block, which follows Height, so it is
        // redrawn at once at the new size.
        if (_signature is not null && _signature.Size != Size && IsHandleCreated)
            PlaySignature(1);
    }

    protected override void Dispose(bool disposing)
    {
        // Stops animations and the timer, then releases every bitmap, the fonts and the droplet.
        if (disposing)
        {
            _fadeTimer.Dispose();
            _fadeLoop?.Cancel();
            _springLoop?.Cancel();
            _paper?.Dispose();
            _current?.Dispose();
            foreach (var stroke in _strokes) stroke.Image.Dispose();
            _strokes.Clear();
            _composite?.Dispose();
            _signatureLoop?.Cancel();
            _signatureDelay?.Cancel();
            _signature?.Dispose();
            _droplet.Dispose();
            _idleLoop?.Cancel();
            _titleFont?.Dispose();
            _subtitleFont?.Dispose();
        }
        base.Dispose(disposing);
    }
}
