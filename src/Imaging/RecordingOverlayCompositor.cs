/*
 * Draws mouse-click rings and keystroke badges straight into a BGRA frame. Events are kept across
 * frames so each stays visible and fades out for a configured time. CompositeFrame runs once per
 * frame: it validates the buffer, clears the queue of any overlay kind that is switched off,
 * queues new events and drops expired ones. It then draws the remaining clicks and, last, the
 * badge row. Click positions arrive in desktop pixels and are scaled to frame pixels. Badge text
 * is rasterised with SkiaSharp into an alpha mask, and every shape is blended per pixel by an
 * integer source-over that leaves the pixel opaque.
 */
using SkiaSharp;

namespace GaldaVio.Imaging;

internal sealed partial class RecordingOverlayCompositor
{
    /// <summary>
    /// Cap on the keystroke queue; once it is exceeded the oldest badges drop from the front, so at
    /// most four show side by side.
    /// </summary>
    private const int MaximumVisibleKeyBadges = 4;
    /// <summary>
    /// Loaded at most once, on first use. A null result makes DrawKeystrokes fall back to
    /// SKTypeface.Default.
    /// </summary>
    private static readonly Lazy<SKTypeface?> KeystrokeTypeface = new(LoadKeystrokeTypeface);
    private readonly GaldaVio.Core.RecordingOverlayOptions _options;
    /// <summary>
    /// Both queues persist across CompositeFrame calls in arrival order, oldest first, and that
    /// order sets the badges from left to right.
    /// </summary>
    private readonly List<GaldaVio.Core.RecordingOverlayEvent> _activeClicks = new();
    private readonly List<GaldaVio.Core.RecordingOverlayEvent> _activeKeys = new();

    public RecordingOverlayCompositor(GaldaVio.Core.RecordingOverlayOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Later reads use the normalised options, not the caller's object.
        _options = options.Normalize();
    }

    public void CompositeFrame(
        Span<byte> bgraPixels,
        int width,
        int height,
        int stride,
        GaldaVio.Core.DesktopPhysicalRect desktopPixelBounds,
        TimeSpan activeElapsed,
        IReadOnlyList<GaldaVio.Core.RecordingOverlayEvent> newEvents,
        bool showMouseClicks,
        bool showKeystrokes)
    {
        ArgumentNullException.ThrowIfNull(newEvents);
        ValidateFrame(bgraPixels, width, height, stride, desktopPixelBounds);
        // A kind is drawn only when both the call and the options enable it.
        showMouseClicks &= _options.ShowMouseClicks;
        showKeystrokes &= _options.ShowKeystrokes;
        // Turning a kind off empties its queue, so its old events do not reappear when it is
        // turned back on.
        if (!showMouseClicks)
        {
            ClearMouseClicks();
        }

        if (!showKeystrokes)
        {
            ClearKeystrokes();
        }

        if (!showMouseClicks && !showKeystrokes)
        {
            return;
        }

        // Adding before pruning drops, in the same call, an event that has already aged past its
        // duration.
        AddEvents(newEvents, activeElapsed, showMouseClicks, showKeystrokes);
        PruneExpired(activeElapsed);
        if (showMouseClicks)
        {
            foreach (var click in _activeClicks)
            {
                DrawClick(bgraPixels, width, height, stride, desktopPixelBounds, click, activeElapsed);
            }
        }
        if (showKeystrokes)
        {
            // Badges are drawn after clicks, so they cover click rings where the two overlap.
            DrawKeystrokes(bgraPixels, width, height, stride, activeElapsed);
        }
    }

    public void Reset()
    {
        ClearMouseClicks();
        ClearKeystrokes();
    }

    public void ClearMouseClicks()
    {
        _activeClicks.Clear();
    }

    public void ClearKeystrokes()
    {
        _activeKeys.Clear();
    }

    private static void ValidateFrame(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        GaldaVio.Core.DesktopPhysicalRect desktopPixelBounds)
    {
        // Runs before any queue is touched, so a rejected frame leaves the overlay state as it
        // was.
        if (width <= 0 || height <= 0 || stride < checked(width * 4))
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Recording overlay frame dimensions or stride are invalid.");
        }
        if (pixels.Length < checked(stride * height))
        {
            throw new ArgumentException("Recording overlay frame storage is smaller than the declared dimensions.", nameof(pixels));
        }
        if (desktopPixelBounds.Width <= 0 || desktopPixelBounds.Height <= 0)
        {
            throw new ArgumentException("Recording overlay desktop bounds must be non-empty.", nameof(desktopPixelBounds));
        }
    }

    private void AddEvents(
        IReadOnlyList<GaldaVio.Core.RecordingOverlayEvent> newEvents,
        TimeSpan activeElapsed,
        bool showMouseClicks,
        bool showKeystrokes)
    {
        for (var index = 0; index < newEvents.Count; index++)
        {
            var item = newEvents[index];
            // Events stamped later than the frame time are skipped, not stored, so they show only
            // if a later call passes them again.
            if (item.ActiveElapsed > activeElapsed)
            {
                continue;
            }
            if (item.Kind == GaldaVio.Core.RecordingOverlayEventKind.MouseClick && showMouseClicks)
            {
                _activeClicks.Add(item);
                // The click cap comes from the options; when it is exceeded the oldest clicks are
                // removed first.
                while (_activeClicks.Count > _options.MaximumQueuedEvents)
                {
                    _activeClicks.RemoveAt(0);
                }
            }
            else if (item.Kind == GaldaVio.Core.RecordingOverlayEventKind.Keystroke && showKeystrokes)
            {
                _activeKeys.Add(item);
                while (_activeKeys.Count > MaximumVisibleKeyBadges)
                {
                    _activeKeys.RemoveAt(0);
                }
            }
        }
    }

    private void PruneExpired(TimeSpan activeElapsed)
    {
        // The strict > keeps an event whose age equals the duration for one more frame. Its
        // progress is then 1, so its alpha scales to 0 and BlendPixel draws nothing.
        _activeClicks.RemoveAll(item => activeElapsed - item.ActiveElapsed > _options.ClickVisibleDuration);
        _activeKeys.RemoveAll(item => activeElapsed - item.ActiveElapsed > _options.KeystrokeVisibleDuration);
    }

    private void DrawClick(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        GaldaVio.Core.DesktopPhysicalRect desktopBounds,
        GaldaVio.Core.RecordingOverlayEvent click,
        TimeSpan activeElapsed)
    {
        // Example: desktop left −1920, width 3840, frame width 1920; a click at desktop x 0 maps
        // to (0 + 1920) × 1920 / 3840 = 960.
        var x = MapDesktopCoordinate(click.DesktopX, desktopBounds.Left, desktopBounds.Width, width);
        var y = MapDesktopCoordinate(click.DesktopY, desktopBounds.Top, desktopBounds.Height, height);
        // A click whose centre lies more than one radius outside the frame is skipped. Closer ones
        // draw partly, because the shape loops clip to the frame.
        if (x < -_options.ClickRadiusPixels || y < -_options.ClickRadiusPixels
            || x >= width + _options.ClickRadiusPixels || y >= height + _options.ClickRadiusPixels)
        {
            return;
        }

        // Math.Max(1, …) avoids dividing by zero for a zero duration. Progress runs from 0 at the
        // click to 1 at the end of the duration.
        var duration = Math.Max(1, _options.ClickVisibleDuration.TotalMilliseconds);
        var progress = Math.Clamp((activeElapsed - click.ActiveElapsed).TotalMilliseconds / duration, 0, 1);
        // The ring grows from 55% to 100% of the configured radius while its alpha falls linearly
        // to 0. For example, radius 28 at progress 0.5 gives 28 × 0.775 = 21.7, which rounds to
        // 22, and thickness 22 / 7 = 3.
        var radius = Math.Max(2, (int)Math.Round(_options.ClickRadiusPixels * (0.55 + progress * 0.45)));
        var thickness = Math.Max(2, radius / 7);
        var alpha = (byte)Math.Clamp((int)Math.Round(_options.ClickColor.Alpha * (1 - progress)), 0, 255);
        var color = _options.ClickColor with { Alpha = alpha };
        DrawRing(pixels, width, height, stride, x, y, radius, thickness, color);

        // The centre dot uses a third of the ring's alpha and a radius of at least 2.
        var innerAlpha = (byte)Math.Clamp(alpha / 3, 0, 255);
        DrawFilledCircle(pixels, width, height, stride, x, y, Math.Max(2, thickness), color with { Alpha = innerAlpha });
    }

    /// <summary>
    /// Draws the queued key badges in a row at the keystroke anchor, oldest first. Each badge fades
    /// out over the last quarter of its visible time.
    /// </summary>
    private void DrawKeystrokes(Span<byte> pixels, int width, int height, int stride, TimeSpan activeElapsed)
    {
        if (_activeKeys.Count == 0)
        {
            return;
        }

        // Sizes follow the integer scale: at scale 2 the font is 22, the badge height is ⌈22 ×
        // 1.9⌉ = 42 with corner radius 14, the padding is 16 per side, the gap is 8 and the margin
        // is 24.
        var scale = _options.KeystrokeScale;
        var padding = 8 * scale;
        var gap = 4 * scale;
        var margin = 12 * scale;
        using var font = new SKFont(KeystrokeTypeface.Value ?? SKTypeface.Default, 11f * scale);
        var badgeHeight = (int)Math.Ceiling(font.Size * 1.9f);
        var labels = new string[_activeKeys.Count];
        var widths = new int[_activeKeys.Count];
        // The longest label the formatter can build, CTRL+SHIFT+ALT+WIN+PRTSC, is 24 characters,
        // so 64 is enough.
        Span<char> buffer = stackalloc char[64];
        // Every label is measured first, because the total row width is needed to place the
        // anchored row.
        var totalWidth = gap * (labels.Length - 1);
        for (var index = 0; index < labels.Length; index++)
        {
            labels[index] = new string(buffer[..FormatKeyLabel(_activeKeys[index], buffer)]);
            widths[index] = (int)Math.Ceiling(font.MeasureText(labels[index])) + padding * 2;
            totalWidth += widths[index];
        }

        var (left, top) = ResolveBadgeOrigin(width, height, totalWidth, badgeHeight, margin);
        var duration = Math.Max(1, _options.KeystrokeVisibleDuration.TotalMilliseconds);
        for (var index = 0; index < labels.Length; index++)
        {
            var progress = Math.Clamp((activeElapsed - _activeKeys[index].ActiveElapsed).TotalMilliseconds / duration, 0, 1);
            // Example: progress 0.875 gives fade (1 − 0.875) / 0.25 = 0.5, halving both the badge
            // and text alpha.
            var fade = progress < 0.75 ? 1 : (1 - progress) / 0.25;
            DrawRoundedRectangle(pixels, width, height, stride, left, top, widths[index], badgeHeight,
                badgeHeight / 3, ScaleAlpha(_options.KeystrokeBackground, fade));
            DrawLabel(pixels, width, height, stride, left, top, widths[index], badgeHeight, labels[index], font,
                ScaleAlpha(_options.KeystrokeForeground, fade));
            left += widths[index] + gap;
        }
    }

    /// <summary>
    /// Rasterizes the label's coverage centred in the badge and blends the colour through it.
    /// </summary>
    private static void DrawLabel(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        int left,
        int top,
        int badgeWidth,
        int badgeHeight,
        string label,
        SKFont font,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        // The mask has the badge's size, so text reaching past the badge is cut off at its edges.
        using var coverage = new SKBitmap(new SKImageInfo(badgeWidth, badgeHeight, SKColorType.Alpha8, SKAlphaType.Premul));
        coverage.Erase(SKColors.Transparent);
        using (var canvas = new SKCanvas(coverage))
        using (var paint = new SKPaint { Color = SKColors.White, IsAntialias = true })
        {
            var metrics = font.Metrics;
            // Skia's ascent is negative and its descent positive, so subtracting their mean from
            // the badge centre places the glyph box's middle on the centre. For example, ascent
            // −10.6 and descent 2.7 put the baseline 3.95 below the centre.
            var baseline = badgeHeight / 2f - (metrics.Ascent + metrics.Descent) / 2f;
            canvas.DrawText(label, badgeWidth / 2f, baseline, SKTextAlign.Center, font, paint);
        }

        var alpha = coverage.GetPixelSpan();
        for (var y = Math.Max(0, -top); y < badgeHeight && top + y < height; y++)
        {
            for (var x = Math.Max(0, -left); x < badgeWidth && left + x < width; x++)
            {
                // Rows are indexed by RowBytes, which may exceed the badge width. Each coverage
                // value scales the colour's alpha, so edges blend smoothly.
                var covered = alpha[y * coverage.RowBytes + x];
                if (covered > 0)
                {
                    BlendPixel(pixels, stride, left + x, top + y, ScaleAlpha(color, covered / 255.0));
                }
            }
        }
    }

    private static int MapDesktopCoordinate(int coordinate, int origin, int sourceExtent, int outputExtent)
    {
        // Floor maps the rendered physical pixel.
        return (int)Math.Floor(((double)coordinate - origin) * outputExtent / sourceExtent);
    }

    private (int Left, int Top) ResolveBadgeOrigin(
        int width,
        int height,
        int totalWidth,
        int badgeHeight,
        int margin)
    {
        // Left anchors sit a margin from the left edge and right anchors a margin from the right.
        // Any other anchor is centred horizontally. For example, frame width 1920, row width 300
        // and margin 12 give 1608 for a right anchor.
        var left = _options.KeystrokeAnchor switch
        {
            GaldaVio.Core.RecordingOverlayAnchor.TopLeft or GaldaVio.Core.RecordingOverlayAnchor.BottomLeft => margin,
            GaldaVio.Core.RecordingOverlayAnchor.TopRight or GaldaVio.Core.RecordingOverlayAnchor.BottomRight
                => width - totalWidth - margin,
            _ => (width - totalWidth) / 2
        };
        var top = _options.KeystrokeAnchor is GaldaVio.Core.RecordingOverlayAnchor.TopLeft
            or GaldaVio.Core.RecordingOverlayAnchor.TopCenter or GaldaVio.Core.RecordingOverlayAnchor.TopRight
            ? margin
            : height - badgeHeight - margin;
        // The clamp makes a row wider than the frame start at the left edge; its right part is
        // clipped by the drawing bounds.
        return (Math.Max(0, left), Math.Max(0, top));
    }

    private static int FormatKeyLabel(GaldaVio.Core.RecordingOverlayEvent keyEvent, Span<char> buffer)
    {
        var length = 0;
        // Modifier tokens always appear in the fixed order CTRL, SHIFT, ALT, WIN, whatever order
        // the keys were pressed in.
        AppendTokenIfPresent(buffer, ref length, keyEvent.Modifiers, GaldaVio.Core.RecordingOverlayKeyModifiers.Control, "CTRL");
        AppendTokenIfPresent(buffer, ref length, keyEvent.Modifiers, GaldaVio.Core.RecordingOverlayKeyModifiers.Shift, "SHIFT");
        AppendTokenIfPresent(buffer, ref length, keyEvent.Modifiers, GaldaVio.Core.RecordingOverlayKeyModifiers.Alt, "ALT");
        AppendTokenIfPresent(buffer, ref length, keyEvent.Modifiers, GaldaVio.Core.RecordingOverlayKeyModifiers.Windows, "WIN");
        // Listed modifier key codes add no key token, so pressing only a modifier shows just the
        // modifier flags. A label that ends up empty becomes KEY.
        if (!IsModifierVirtualKey(keyEvent.VirtualKey))
        {
            AppendVirtualKey(buffer, ref length, keyEvent.VirtualKey);
        }
        if (length == 0)
        {
            AppendToken(buffer, ref length, "KEY");
        }
        return length;
    }

    private static void AppendTokenIfPresent(
        Span<char> buffer,
        ref int length,
        GaldaVio.Core.RecordingOverlayKeyModifiers modifiers,
        GaldaVio.Core.RecordingOverlayKeyModifiers modifier,
        string token)
    {
        if (modifiers.HasFlag(modifier))
        {
            AppendToken(buffer, ref length, token);
        }
    }

    private static bool IsModifierVirtualKey(int virtualKey)
        => virtualKey is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5;

    private static void AppendVirtualKey(Span<char> buffer, ref int length, int virtualKey)
    {
        // Codes in these ranges equal the character codes of '0'–'9' and 'A'–'Z', so the code is
        // appended as that character.
        if (virtualKey is >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A)
        {
            AppendSeparator(buffer, ref length);
            buffer[length++] = (char)virtualKey;
            return;
        }
        if (virtualKey is >= 0x70 and <= 0x87)
        {
            AppendSeparator(buffer, ref length);
            buffer[length++] = 'F';
            // This range covers F1 to F24: for example, 0x7B − 0x6F = 12 gives F, then '1' and
            // '2'.
            var function = virtualKey - 0x6F;
            if (function >= 10)
            {
                buffer[length++] = (char)('0' + function / 10);
            }
            buffer[length++] = (char)('0' + function % 10);
            return;
        }

        var token = virtualKey switch
        {
            0x08 => "BACK",
            0x09 => "TAB",
            0x0D => "ENTER",
            0x1B => "ESC",
            0x21 => "PGUP",
            0x22 => "PGDN",
            0x23 => "END",
            0x24 => "HOME",
            0x25 => "LEFT",
            0x26 => "UP",
            0x27 => "RIGHT",
            0x28 => "DOWN",
            0x2C => "PRTSC",
            0x2D => "INS",
            0x2E => "DEL",
            _ => string.Empty
        };
        // An unlisted code adds nothing to the label.
        if (token.Length > 0)
        {
            AppendToken(buffer, ref length, token);
        }
    }

    private static void AppendToken(Span<char> buffer, ref int length, string token)
    {
        AppendSeparator(buffer, ref length);
        token.AsSpan().CopyTo(buffer[length..]);
        length += token.Length;
    }

    private static void AppendSeparator(Span<char> buffer, ref int length)
    {
        // The + goes only between tokens, never before the first.
        if (length > 0)
        {
            buffer[length++] = '+';
        }
    }

    private static SKTypeface? LoadKeystrokeTypeface()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-SemiBold.ttf");
        if (!File.Exists(path))
        {
            return null;
        }

        // Only IO and argument errors are absorbed as a missing font; any other exception surfaces
        // from Lazy.Value on first use.
        try
        {
            return SKTypeface.FromFile(path);
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            return null;
        }
    }

    private static void DrawRing(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        int centerX,
        int centerY,
        int radius,
        int thickness,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        // A pixel is drawn when its squared distance lies between inner² and radius². For example,
        // radius 22 and thickness 3 cover squared distances from 361 to 484.
        var inner = Math.Max(0, radius - thickness);
        var outerSquared = radius * radius;
        var innerSquared = inner * inner;
        for (var y = Math.Max(0, centerY - radius); y <= Math.Min(height - 1, centerY + radius); y++)
        {
            var dy = y - centerY;
            for (var x = Math.Max(0, centerX - radius); x <= Math.Min(width - 1, centerX + radius); x++)
            {
                var dx = x - centerX;
                var squared = dx * dx + dy * dy;
                if (squared <= outerSquared && squared >= innerSquared)
                {
                    BlendPixel(pixels, stride, x, y, color);
                }
            }
        }
    }

    private static void DrawFilledCircle(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        int centerX,
        int centerY,
        int radius,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        var squared = radius * radius;
        for (var y = Math.Max(0, centerY - radius); y <= Math.Min(height - 1, centerY + radius); y++)
        {
            var dy = y - centerY;
            for (var x = Math.Max(0, centerX - radius); x <= Math.Min(width - 1, centerX + radius); x++)
            {
                var dx = x - centerX;
                if (dx * dx + dy * dy <= squared)
                {
                    BlendPixel(pixels, stride, x, y, color);
                }
            }
        }
    }

    private static void DrawRoundedRectangle(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        int left,
        int top,
        int rectangleWidth,
        int rectangleHeight,
        int radius,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        var right = left + rectangleWidth - 1;
        var bottom = top + rectangleHeight - 1;
        var radiusSquared = radius * radius;
        for (var y = Math.Max(0, top); y <= Math.Min(height - 1, bottom); y++)
        {
            for (var x = Math.Max(0, left); x <= Math.Min(width - 1, right); x++)
            {
                // Inside a corner square these hold the pixel's distance from the corner circle's
                // centre on each axis. A pixel is skipped only when both are non-zero and it falls
                // outside the radius. With radius 7, the exact corner pixel gives 7² + 7² = 98 >
                // 49, so it is left out.
                var insideCornerX = x < left + radius ? left + radius - x
                    : x > right - radius ? x - (right - radius) : 0;
                var insideCornerY = y < top + radius ? top + radius - y
                    : y > bottom - radius ? y - (bottom - radius) : 0;
                if (insideCornerX == 0 || insideCornerY == 0
                    || insideCornerX * insideCornerX + insideCornerY * insideCornerY <= radiusSquared)
                {
                    BlendPixel(pixels, stride, x, y, color);
                }
            }
        }
    }

    private static void FillRectangle(
        Span<byte> pixels,
        int width,
        int height,
        int stride,
        int left,
        int top,
        int rectangleWidth,
        int rectangleHeight,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        // Bounds here are half-open (right and bottom exclusive), unlike the inclusive right and
        // bottom in DrawRoundedRectangle.
        var right = Math.Min(width, left + rectangleWidth);
        var bottom = Math.Min(height, top + rectangleHeight);
        for (var y = Math.Max(0, top); y < bottom; y++)
        {
            for (var x = Math.Max(0, left); x < right; x++)
            {
                BlendPixel(pixels, stride, x, y, color);
            }
        }
    }

    private static GaldaVio.Core.RecordingOverlayColor ScaleAlpha(
        GaldaVio.Core.RecordingOverlayColor color,
        double factor)
    {
        // Rounds and clamps, so factors above 1 cannot wrap past 255.
        return color with { Alpha = (byte)Math.Clamp((int)Math.Round(color.Alpha * factor), 0, 255) };
    }

    private static void BlendPixel(
        Span<byte> pixels,
        int stride,
        int x,
        int y,
        GaldaVio.Core.RecordingOverlayColor color)
    {
        // Alpha 0 leaves the pixel untouched. Callers clip x and y to the frame, because this
        // method checks only the span's own bounds.
        if (color.Alpha == 0)
        {
            return;
        }
        var offset = checked(y * stride + x * 4);
        var alpha = color.Alpha;
        var inverse = 255 - alpha;
        // Integer source-over, with +127 for rounding: blue 255 at alpha 128 over 0 gives (32640 +
        // 127) / 255 = 128. Bytes run B, G, R, A.
        pixels[offset] = (byte)((color.Blue * alpha + pixels[offset] * inverse + 127) / 255);
        pixels[offset + 1] = (byte)((color.Green * alpha + pixels[offset + 1] * inverse + 127) / 255);
        pixels[offset + 2] = (byte)((color.Red * alpha + pixels[offset + 2] * inverse + 127) / 255);
        // The result is always marked fully opaque, whatever alpha the frame held.
        pixels[offset + 3] = 255;
    }
}
