/*
 * Custom-drawn colour picker that stores the chosen colour as hue, saturation and value and
 * recomputes the RGB Current from them whenever it is needed. Drags on the disc or slider and
 * arrow keys update that HSV state, repaint and raise ColorChanging. ColorCommitted fires when a
 * drag ends or capture is lost, on each arrow release, on Enter, and on a swatch click or
 * accessible press. Every rectangle comes from the dip constants through S(), so hit testing,
 * painting, hover invalidation and accessibility bounds agree. The disc image is cached per size
 * and brightness.
 */
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// The quick colour popup's wheel: a HSV disc with a brightness slider and
/// preset and recent swatches. All geometry is authored in 96-dpi-equivalent
/// dip space and scaled by the monitor dpi.
/// </summary>
internal sealed class QuickColorWheel : Control
{
    // --- Dip layout (96-dpi-equivalent). ---
    private const float WidthDip = 232f;
    /// <summary>
    /// Margin on both sides and the disc's offset from the top.
    /// </summary>
    private const float InsetDip = 14f;
    private const float WheelDip = 168f;
    /// <summary>
    /// Slider height; it also serves as the gap above the slider and the gap above the footer row.
    /// </summary>
    private const float SliderDip = 12f;
    private const float SwatchDip = 24f;
    private const float CaptionDip = 18f;
    /// <summary>
    /// Six swatches per row, which is also the cap on recents, so recents always fit in one row.
    /// </summary>
    private const int SwatchesPerRow = 6;

    private readonly EditorThemePalette _theme;
    private readonly (string Name, Color Color)[] _presets;
    private readonly List<Color> _recents;
    private readonly float _scale;
    private readonly Font _captionFont;
    private Bitmap? _wheelBitmap;
    /// <summary>
    /// Brightness the cached disc was rendered at; -1 lies outside 0..1, so it never matches a real
    /// value.
    /// </summary>
    private double _wheelBitmapValue = -1;
    /// <summary>
    /// Hue is in degrees within [0, 360), while saturation and value are in [0, 1]; Current is
    /// always derived from these three.
    /// </summary>
    private double _hue;
    private double _saturation;
    private double _value;

    private enum Drag { None, Wheel, Slider }

    private Drag _drag;
    /// <summary>
    /// Swatch index under the pointer, or -1; it is kept with _hoverMore so the code can detect a
    /// change of hover target before restarting the fade.
    /// </summary>
    private int _hoverSwatch = -1;
    private bool _hoverMore;
    private readonly HoverHighlight _hoverFade;
    /// <summary>
    /// Set by each UpdateFromPoint call, which mouse-down already makes, and cleared when the drag
    /// ends, so each completed drag commits once.
    /// </summary>
    private bool _changed;

    // HoverHighlight indexes plain swatches by index; the footer row is one more key.
    private const int MoreHoverKey = int.MaxValue;

    public event Action<Color>? ColorChanging;
    /// <summary>
    /// The bool is true for swatch picks, Enter and accessible presses, and false at the end of a
    /// drag or an arrow-key press.
    /// </summary>
    public event Action<Color, bool>? ColorCommitted;
    public event Action? MoreColorsRequested;

    public QuickColorWheel(
        EditorThemePalette theme,
        Color current,
        (string Name, Color Color)[] presets,
        List<Color> recents,
        int dpi)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // The fade only needs to repaint the swatch or footer row that is changing.
        _hoverFade = new HoverHighlight(this, 20f, key =>
            Rectangle.Ceiling(
                key == MoreHoverKey ? MoreBounds : RectangleF.Inflate(SwatchBounds(key), S(5f), S(5f))));
        _theme = theme;
        _presets = presets;
        // Only the first six recents are kept, which fills exactly one swatch row.
        _recents = recents.Take(SwatchesPerRow).ToList();
        // Scale never drops below 1, so displays under 96 dpi keep the full dip size; at 144 dpi
        // the scale is 1.5.
        _scale = Math.Max(1f, dpi / 96f);
        _captionFont = AppTypography.Create(8f, UiFontWeight.SemiBold, GraphicsUnit.Point, UiFontRole.Body);
        (_hue, _saturation, _value) = ToHsv(current);
        BackColor = theme.PanelBottom;
        ForeColor = theme.Text;
        AccessibleName = "Color wheel";
        AccessibleRole = AccessibleRole.Grouping;
        // Height depends on the preset and recent counts passed in, so it is fixed at
        // construction.
        Size = new Size((int)Math.Ceiling(WidthDip * _scale),
            (int)Math.Ceiling(ContentHeightDip * _scale));
    }

    private Color Current => FromHsv(_hue, _saturation, _value);

    /// <summary>
    /// The wheel block is 240 dip (inset 14, disc 168, gap 12, slider 12, gap 16, caption 18).
    /// Preset rows follow, then an optional recent caption (28) with its row, then a 12 dip gap,
    /// the 22 dip footer and a 10 dip bottom margin. With 12 presets and no recents, the total is
    /// 240 + 56 + 12 + 22 + 10 = 340 dip, or 510 px at scale 1.5.
    /// </summary>
    private float ContentHeightDip =>
        240f + SwatchRowsDip(_presets.Length)
        + (_recents.Count > 0 ? 28f + SwatchRowsDip(_recents.Count) : 0f) + SliderDip + 22f + 10f;

    private static float SwatchRowsDip(int count)
    {
        // Ceiling division, so 6 items make one row and 7 make two. Rows are 24 dip high with 8
        // dip between them, so two rows take 56 dip and zero items take 0.
        var rows = (count + SwatchesPerRow - 1) / SwatchesPerRow;
        return rows * SwatchDip + Math.Max(0, rows - 1) * 8f;
    }

    private float S(float dip)
    {
        return dip * _scale;
    }

    // --- Device-pixel geometry (dip constants scaled at use) ---

    private RectangleF WheelBounds => new((Width - S(WheelDip)) / 2f, S(InsetDip), S(WheelDip), S(WheelDip));
    private RectangleF SliderBounds =>
        new(S(InsetDip), WheelBounds.Bottom + S(SliderDip), Width - S(InsetDip) * 2f, S(SliderDip));
    private float PresetCaptionTop => SliderBounds.Bottom + S(16f);
    /// <summary>
    /// The recent caption starts 10 dip below the last preset row.
    /// </summary>
    private float RecentCaptionTop => PresetCaptionTop + S(CaptionDip) + S(SwatchRowsDip(_presets.Length)) + S(10f);
    private RectangleF MoreBounds
    {
        get
        {
            // The footer sits 12 dip below whichever swatch group comes last.
            var lastRowTop = _recents.Count > 0
                ? RecentCaptionTop + S(CaptionDip) + S(SwatchRowsDip(_recents.Count)) + S(SliderDip)
                : PresetCaptionTop + S(CaptionDip) + S(SwatchRowsDip(_presets.Length)) + S(SliderDip);
            return new RectangleF(S(InsetDip), lastRowTop, Width - S(InsetDip) * 2f, S(22f));
        }
    }

    /// <summary>
    /// Indices run through presets first and then recents, and each group is laid out below its own
    /// caption. The gap spreads the spare width evenly: (232 - 28 - 6 * 24) / 5 = 12 dip. With 12
    /// presets, index 13 is recent 1, at row 0, column 1.
    /// </summary>
    private RectangleF SwatchBounds(int index)
    {
        var recent = index >= _presets.Length;
        var local = recent ? index - _presets.Length : index;
        var captionTop = recent ? RecentCaptionTop : PresetCaptionTop;
        var row = local / SwatchesPerRow;
        var column = local % SwatchesPerRow;
        var gap = (Width - S(InsetDip) * 2f - SwatchesPerRow * S(SwatchDip)) / (SwatchesPerRow - 1);
        return new RectangleF(
            S(InsetDip) + column * (S(SwatchDip) + gap),
            captionTop + S(CaptionDip) + row * (S(SwatchDip) + S(8f)),
            S(SwatchDip),
            S(SwatchDip));
    }

    private int SwatchCount => _presets.Length + _recents.Count;

    private Color SwatchColor(int index)
    {
        return index < _presets.Length ? _presets[index].Color : _recents[index - _presets.Length];
    }

    private string SwatchName(int index)
    {
        // Recent swatches have no stored name, so one is built from the colour's hex, such as
        // "Recent #FF8000".
        return index < _presets.Length
            ? _presets[index].Name
            : $"Recent #{SwatchColor(index).R:X2}{SwatchColor(index).G:X2}{SwatchColor(index).B:X2}";
    }

    /// <summary>
    /// Linear scan with 3 dip of slack around each circle; the first hit wins, and -1 means no
    /// swatch was hit.
    /// </summary>
    private int SwatchAt(PointF point)
    {
        for (var index = 0; index < SwatchCount; index++)
        {
            if (RectangleF.Inflate(SwatchBounds(index), S(3f), S(3f)).Contains(point))
            {
                return index;
            }
        }

        return -1;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _hoverFade.Dispose();
            _wheelBitmap?.Dispose();
            _captionFont.Dispose();
        }

        base.Dispose(disposing);
    }

    protected override void OnMouseDown(MouseEventArgs eventArgs)
    {
        base.OnMouseDown(eventArgs);
        if (eventArgs.Button != MouseButtons.Left)
        {
            return;
        }

        // The disc is hit-tested by squared distance, which avoids a square root, with 4 dip of
        // slack beyond the rim; the slider accepts a box enlarged by 4 and 6 dip.
        var wheel = WheelBounds;
        var center = new PointF(wheel.Left + wheel.Width / 2f, wheel.Top + wheel.Height / 2f);
        var radius = wheel.Width / 2f;
        var distanceSquared =
            (eventArgs.X - center.X) * (eventArgs.X - center.X) +
            (eventArgs.Y - center.Y) * (eventArgs.Y - center.Y);
        if (distanceSquared <= (radius + S(4f)) * (radius + S(4f)))
        {
            _drag = Drag.Wheel;
            // Capture keeps move events arriving after the pointer leaves the control, and the
            // immediate UpdateFromPoint call lets a plain click set the colour.
            Capture = true;
            UpdateFromPoint(eventArgs.Location);
        }
        else if (RectangleF.Inflate(SliderBounds, S(4f), S(6f)).Contains(eventArgs.Location))
        {
            _drag = Drag.Slider;
            Capture = true;
            UpdateFromPoint(eventArgs.Location);
        }
    }

    protected override void OnMouseMove(MouseEventArgs eventArgs)
    {
        base.OnMouseMove(eventArgs);
        // While a drag is active, hover tracking is skipped entirely.
        if (_drag != Drag.None)
        {
            UpdateFromPoint(eventArgs.Location);
            return;
        }

        var swatch = SwatchAt(eventArgs.Location);
        var more = MoreBounds.Contains(eventArgs.Location);
        // The fade restarts and the cursor is reset only when the hover target changes.
        if (swatch != _hoverSwatch || more != _hoverMore)
        {
            _hoverSwatch = swatch;
            _hoverMore = more;
            // The fade key is the swatch index, MoreHoverKey for the footer, or -1 for nothing.
            _hoverFade.Set(swatch >= 0 ? swatch : more ? MoreHoverKey : -1);
            Cursor = swatch >= 0 || more ? Cursors.Hand : Cursors.Default;
        }
    }

    protected override void OnMouseLeave(EventArgs eventArgs)
    {
        base.OnMouseLeave(eventArgs);
        if (_hoverSwatch < 0 && !_hoverMore)
        {
            return;
        }

        _hoverSwatch = -1;
        _hoverMore = false;
        _hoverFade.Set(-1);
    }

    protected override void OnMouseUp(MouseEventArgs eventArgs)
    {
        base.OnMouseUp(eventArgs);
        if (eventArgs.Button != MouseButtons.Left)
        {
            return;
        }

        // _drag is cleared before capture is released, so OnMouseCaptureChanged sees no active
        // drag and does not commit a second time.
        if (_drag != Drag.None)
        {
            _drag = Drag.None;
            Capture = false;
            if (_changed)
            {
                _changed = false;
                ColorCommitted?.Invoke(Current, false);
            }

            return;
        }

        // Without a drag, a release over a swatch or the footer acts as a click; the HSV state is
        // reloaded from the swatch so the marker and slider jump to it.
        var swatch = SwatchAt(eventArgs.Location);
        if (swatch >= 0)
        {
            (_hue, _saturation, _value) = ToHsv(SwatchColor(swatch));
            Invalidate();
            ColorCommitted?.Invoke(SwatchColor(swatch), true);
        }
        else if (MoreBounds.Contains(eventArgs.Location))
        {
            MoreColorsRequested?.Invoke();
        }
    }

    protected override void OnMouseCaptureChanged(EventArgs eventArgs)
    {
        base.OnMouseCaptureChanged(eventArgs);
        // Returns when capture is still held or when OnMouseUp has already ended the drag.
        if (Capture || _drag == Drag.None)
        {
            return;
        }

        // Capture was lost mid-drag without a MouseUp.
        _drag = Drag.None;
        if (_changed)
        {
            _changed = false;
            ColorCommitted?.Invoke(Current, false);
        }
    }

    private void UpdateFromPoint(Point point)
    {
        if (_drag == Drag.Wheel)
        {
            var wheel = WheelBounds;
            var radius = wheel.Width / 2f;
            var deltaX = point.X - (wheel.Left + radius);
            var deltaY = point.Y - (wheel.Top + radius);
            // Y is negated because screen Y grows downward, so hue 0 lies to the right and 90 at
            // the top, increasing counter-clockwise; PaintWheel and RenderWheel use the same
            // convention.
            var angle = Math.Atan2(-deltaY, deltaX) * 180d / Math.PI;
            _hue = angle < 0d ? angle + 360d : angle;
            // Distance over radius is clamped, so dragging outside the disc keeps full saturation
            // and the centre gives 0.
            _saturation = Math.Clamp(Math.Sqrt(deltaX * deltaX + deltaY * deltaY) / radius, 0d, 1d);
            if (_value < 0.08)
            {
                // A near-black wheel hides the hue; dragging across it means the user wants colour.
                _value = 1d;
            }
        }
        else if (_drag == Drag.Slider)
        {
            var slider = SliderBounds;
            // Value is the pointer's fraction along the track, clamped to [0, 1]; Max(1, width)
            // avoids dividing by zero when the layout has no width.
            _value = Math.Clamp((point.X - slider.Left) / Math.Max(1f, slider.Width), 0d, 1d);
        }

        _changed = true;
        Invalidate();
        // Raised on every call, even when the point maps to the same colour as before.
        ColorChanging?.Invoke(Current);
    }

    protected override bool IsInputKey(Keys keyData)
    {
        // Arrows are claimed as input keys so they reach OnKeyDown instead of moving focus between
        // dialog controls.
        return keyData is Keys.Left or Keys.Right or Keys.Up or Keys.Down || base.IsInputKey(keyData);
    }

    protected override void OnKeyDown(KeyEventArgs eventArgs)
    {
        base.OnKeyDown(eventArgs);
        switch (eventArgs.KeyCode)
        {
            case Keys.Left:
                // Adding 355 steps back 5 degrees without going negative, so hue 2 becomes 357.
                _hue = (_hue + 355d) % 360d;
                break;
            case Keys.Right:
                _hue = (_hue + 5d) % 360d;
                break;
            case Keys.Up:
                // Value moves in steps of 0.05, clamped at 0 and 1.
                _value = Math.Min(1d, _value + 0.05d);
                break;
            case Keys.Down:
                _value = Math.Max(0d, _value - 0.05d);
                break;
            case Keys.Enter:
                // Enter commits the colour unchanged; any key not listed returns without being
                // marked handled.
                ColorCommitted?.Invoke(Current, true);
                eventArgs.Handled = true;
                return;
            default:
                return;
        }

        if (_saturation < 0.05d)
        {
            // Same rule as dragging: arrows on a white wheel must be able to reach colour.
            _saturation = 1d;
        }

        eventArgs.Handled = true;
        Invalidate();
        ColorChanging?.Invoke(Current);
    }

    protected override void OnKeyUp(KeyEventArgs eventArgs)
    {
        base.OnKeyUp(eventArgs);
        // One history entry per keyboard burst, not per arrow press.
        if (eventArgs.KeyCode is Keys.Left or Keys.Right or Keys.Up or Keys.Down)
        {
            // Held keys auto-repeat only key-down messages, so holding an arrow still produces a
            // single commit, when it is released.
            ColorCommitted?.Invoke(Current, false);
        }
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        var graphics = eventArgs.Graphics;
        // Paint order sets the layering: disc, slider, captions, swatches, then footer, with each
        // marker drawn over its own track.
        graphics.Clear(BackColor);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        PaintWheel(graphics);
        PaintSlider(graphics);
        PaintCaption(graphics, "Presets", PresetCaptionTop);
        if (_recents.Count > 0)
        {
            PaintCaption(graphics, "Recent", RecentCaptionTop);
        }

        for (var index = 0; index < SwatchCount; index++)
        {
            PaintSwatch(graphics, index);
        }

        PaintFooter(graphics);
    }

    private void PaintWheel(Graphics graphics)
    {
        var wheel = WheelBounds;
        var sizeInt = Math.Max(1, (int)Math.Round(wheel.Width));
        // The disc image depends only on its size and on value, so hue and saturation changes only
        // move the marker, and a value change of 0.002 or less reuses the old image.
        if (_wheelBitmap is null || _wheelBitmap.Width != sizeInt || Math.Abs(_wheelBitmapValue - _value) > 0.002d)
        {
            _wheelBitmap?.Dispose();
            _wheelBitmap = RenderWheel(sizeInt, _value);
            _wheelBitmapValue = _value;
        }

        graphics.DrawImage(_wheelBitmap, (int)Math.Round(wheel.Left), (int)Math.Round(wheel.Top), sizeInt, sizeInt);
        var radius = wheel.Width / 2f;
        var angle = _hue * Math.PI / 180d;
        // Inverse of UpdateFromPoint: cosine runs to the right, and sine is subtracted because
        // screen Y points down.
        var marker = new PointF(
            wheel.Left + radius + (float)(Math.Cos(angle) * _saturation * radius),
            wheel.Top + radius - (float)(Math.Sin(angle) * _saturation * radius));
        PaintMarker(graphics, marker);
    }

    private void PaintMarker(Graphics graphics, PointF center)
    {
        // Filled with the current colour, then a translucent dark ring under a white ring so the
        // marker shows on both light and dark colours.
        var radius = S(7f);
        var ring = new RectangleF(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
        using (var fill = new SolidBrush(Current))
        {
            graphics.FillEllipse(fill, ring);
        }

        using (var dark = new Pen(Color.FromArgb(110, 0, 0, 0), S(3.5f)))
        {
            graphics.DrawEllipse(dark, ring);
        }

        using var light = new Pen(Color.White, S(2f));
        graphics.DrawEllipse(light, ring);
    }

    private void PaintSlider(Graphics graphics)
    {
        var slider = SliderBounds;
        // The track runs from black to the current hue and saturation at full value, previewing
        // every brightness the slider can reach.
        using (var path = GaldaVioSurfacePanel.CreateRoundedPath(slider, slider.Height / 2f))
        using (var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
                   new RectangleF(slider.Left - 1f, slider.Top, slider.Width + 2f, slider.Height),
                   Color.Black, FromHsv(_hue, _saturation, 1d),
                   System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
        using (var border = new Pen(UiMotion.Blend(BackColor, ForeColor, 0.18f), Math.Max(1f, _scale)))
        {
            graphics.FillPath(gradient, path);
            graphics.DrawPath(border, path);
        }

        // Thumb x is value times the track width, so value 0.5 centres the thumb.
        var thumb = new PointF(slider.Left + (float)_value * slider.Width, slider.Top + slider.Height / 2f);
        PaintMarker(graphics, thumb);
    }

    private void PaintCaption(Graphics graphics, string text, float top)
    {
        AppTypography.DrawText(graphics, text, _captionFont,
            Rectangle.Round(new RectangleF(S(InsetDip), top, Width - S(InsetDip) * 2f, S(CaptionDip) - S(4f))),
            _theme.MutedText, StringAlignment.Near, StringAlignment.Center, false, true);
    }

    private void PaintSwatch(Graphics graphics, int index)
    {
        var bounds = SwatchBounds(index);
        var color = SwatchColor(index);
        var current = Current;
        // Only RGB is compared. A matching swatch gets a ring in the text colour; otherwise the
        // ring's alpha follows the hover fade, so level 0.5 gives alpha 128.
        var selected = color.R == current.R && color.G == current.G && color.B == current.B;
        var hover = _hoverFade.Level(index);
        if (selected || hover > 0f)
        {
            var ringBounds = RectangleF.Inflate(bounds, S(3f), S(3f));
            var muted = UiMotion.Blend(BackColor, ForeColor, 0.45f);
            using var ring = new Pen(selected ? _theme.Text : Color.FromArgb((int)Math.Round(255f * hover), muted), S(1.6f));
            graphics.DrawEllipse(ring, ringBounds);
        }

        using (var fill = new SolidBrush(color))
        {
            graphics.FillEllipse(fill, bounds);
        }

        using var border = new Pen(UiMotion.Blend(BackColor, ForeColor, 0.22f), Math.Max(1f, _scale));
        graphics.DrawEllipse(border, bounds);
    }

    private void PaintFooter(Graphics graphics)
    {
        var row = MoreBounds;
        var current = Current;
        // The current colour's hex on the left and the Custom link on the right share one footer
        // rectangle; the link blends from accent toward text as its hover fades in.
        AppTypography.DrawText(graphics, $"#{current.R:X2}{current.G:X2}{current.B:X2}", _captionFont, Rectangle.Round(row), _theme.MutedText, StringAlignment.Near, StringAlignment.Center, false, false);
        AppTypography.DrawText(graphics, "Custom…", _captionFont, Rectangle.Round(row),
            UiMotion.Blend(_theme.Accent, _theme.Text, _hoverFade.Level(MoreHoverKey)), StringAlignment.Far,
            StringAlignment.Center, false, false);
    }

    private static Bitmap RenderWheel(int size, double value)
    {
        // Each pixel is sampled at its centre (+0.5). Alpha is radius minus distance, clamped to
        // [0, 1], which gives a one-pixel soft edge: a centre 0.3 px inside the rim gets alpha
        // 0.3. Pixels outside the disc stay zero, which is fully transparent.
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        var pixels = new int[size * size];
        var radius = size / 2d;
        for (var row = 0; row < size; row++)
        {
            var dy = row + 0.5d - radius;
            for (var column = 0; column < size; column++)
            {
                var dx = column + 0.5d - radius;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                var alpha = Math.Clamp(radius - distance, 0d, 1d);
                if (alpha <= 0d)
                {
                    continue;
                }

                var angle = Math.Atan2(-dy, dx) * 180d / Math.PI;
                // Hue and saturation use the same angle and distance rules as UpdateFromPoint, so
                // the marker lands on the pixel of its colour.
                var color = FromHsv(angle < 0d ? angle + 360d : angle, Math.Min(1d, distance / radius), value);
                // For example, red 200 at alpha 128 is stored as 200 * 128 / 255 = 100.
                var alphaByte = (int)Math.Round(alpha * 255d);
                // PixelFormat32bppPArgb: red/green/blue must already be multiplied by alpha.
                pixels[row * size + column] = (alphaByte << 24)
                                              | (color.R * alphaByte / 255 << 16)
                                              | (color.G * alphaByte / 255 << 8)
                                              | (color.B * alphaByte / 255);
            }
        }

        // Rows are copied one at a time because the bitmap stride can exceed size * 4 bytes.
        var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var row = 0; row < size; row++)
            {
                Marshal.Copy(pixels, row * size, data.Scan0 + row * data.Stride, size);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        return bitmap;
    }

    /// <summary>
    /// Standard HSV-to-RGB conversion, with hue first wrapped into [0, 360), so -30 becomes 330.
    /// Hue 90 with saturation and value of 1 gives chroma 1 and x 0.5, which selects (x, chroma, 0)
    /// = (128, 255, 0); alpha is always 255.
    /// </summary>
    internal static Color FromHsv(double hue, double saturation, double value)
    {
        hue = ((hue % 360d) + 360d) % 360d;
        var chroma = value * saturation;
        var x = chroma * (1d - Math.Abs(hue / 60d % 2d - 1d));
        var match = value - chroma;
        var (red, green, blue) = hue < 60d ? (chroma, x, 0d)
            : hue < 120d ? (x, chroma, 0d)
            : hue < 180d ? (0d, chroma, x)
            : hue < 240d ? (0d, x, chroma)
            : hue < 300d ? (x, 0d, chroma)
            : (chroma, 0d, x);
        return Color.FromArgb(255, (int)Math.Round((red + match) * 255d), (int)Math.Round((green + match) * 255d), (int)Math.Round((blue + match) * 255d));
    }

    /// <summary>
    /// Inverse conversion in which greys get hue 0 and black gets saturation 0, avoiding a division
    /// by zero. (255, 128, 0) gives hue about 30.1, saturation 1 and value 1.
    /// </summary>
    private static (double Hue, double Saturation, double Value) ToHsv(Color color)
    {
        var red = color.R / 255d;
        var green = color.G / 255d;
        var blue = color.B / 255d;
        var max = Math.Max(red, Math.Max(green, blue));
        var min = Math.Min(red, Math.Min(green, blue));
        var delta = max - min;
        var hue = 0d;
        if (delta > 0d)
        {
            if (max == red)
            {
                // C# % keeps the sign, so this can be negative: (255, 0, 255) takes this branch
                // and yields -60, which the wrap below turns into 300.
                hue = 60d * ((green - blue) / delta % 6d);
            }
            else if (max == green)
            {
                hue = 60d * ((blue - red) / delta + 2d);
            }
            else
            {
                hue = 60d * ((red - green) / delta + 4d);
            }
        }

        if (hue < 0d)
        {
            hue += 360d;
        }

        return (hue, max <= 0d ? 0d : delta / max, max);
    }

    /// <summary>
    /// Exposes each swatch and the Custom footer to screen readers as push-button children.
    /// </summary>
    protected override AccessibleObject CreateAccessibilityInstance()
    {
        return new WheelAccessibleObject(this);
    }

    private sealed class WheelAccessibleObject : System.Windows.Forms.Control.ControlAccessibleObject
    {
        private readonly QuickColorWheel _owner;

        public WheelAccessibleObject(QuickColorWheel owner)
            : base(owner)
        {
            _owner = owner;
        }

        public override int GetChildCount()
        {
            // One child per swatch plus the Custom entry at the final index.
            return _owner.SwatchCount + 1;
        }

        public override AccessibleObject? GetChild(int index)
        {
            // Index SwatchCount maps to the footer, stored as -1; any other out-of-range index
            // returns null.
            return index < 0 || index >= _owner.SwatchCount
                ? index == _owner.SwatchCount ? new SwatchAccessibleObject(_owner, -1) : null
                : new SwatchAccessibleObject(_owner, index);
        }
    }

    private sealed class SwatchAccessibleObject : AccessibleObject
    {
        private readonly QuickColorWheel _owner;
        private readonly int _index;

        public SwatchAccessibleObject(QuickColorWheel owner, int index)
        {
            _owner = owner;
            _index = index;
        }

        public override string Name => _index >= 0 ? _owner.SwatchName(_index) : "Custom color…";
        public override AccessibleRole Role => AccessibleRole.PushButton;
        public override AccessibleObject? Parent => _owner.AccessibilityObject;
        /// <summary>
        /// Converts the same rectangles used for painting into screen coordinates.
        /// </summary>
        public override Rectangle Bounds =>
            _owner.RectangleToScreen(Rectangle.Round(_index < 0 ? _owner.MoreBounds : _owner.SwatchBounds(_index)));
        public override string DefaultAction => "Press";

        /// <summary>
        /// Matches a mouse click: -1 requests more colours, and any other index loads that swatch
        /// into the HSV state and commits it with true.
        /// </summary>
        public override void DoDefaultAction()
        {
            if (_index < 0)
            {
                _owner.MoreColorsRequested?.Invoke();
                return;
            }

            var color = _owner.SwatchColor(_index);
            (_owner._hue, _owner._saturation, _owner._value) = ToHsv(color);
            _owner.Invalidate();
            _owner.ColorCommitted?.Invoke(color, true);
        }
    }
}
