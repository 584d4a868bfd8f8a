/*
 * Draws a small anti-aliased dot whose colour and opacity are animated. SetState sets the target
 * colour and mode and registers with MotionScheduler, whose Tick calls drive a cosine alpha pulse,
 * while _shift cross-fades from the colour that was showing. Shown combines both into the colour
 * that OnPaint fills.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using DrawingGraphics = System.Drawing.Graphics;

namespace GaldaVio.Windows;

/// <summary>
/// Compact recording indicator that renders only its own small circle from a shared
/// motion frame.
/// </summary>
internal sealed class RecordingPulseDot : Control, IMotionFrame
{
    private const double PeriodSeconds = 1.6;
    /// <summary>
    /// Pulse alpha is rounded to multiples of this, so Tick repaints only when the value crosses a
    /// step.
    /// </summary>
    private const int AlphaStep = 8;
    private readonly UiTween _shift;
    // State-keyed cache + micro-quantized pulse alpha repaint the real indicator at a bounded rate.
    private readonly UiPaintCache _paint = new();
    private Color _color = Color.Transparent;
    /// <summary>
    /// The colour and alpha that were showing when the last state change began; _shift blends from
    /// these to _color and _alpha.
    /// </summary>
    private Color _fromColor = Color.Transparent;
    private int _fromAlpha = 255;
    private int _alpha = 255;
    private bool _pulsing;
    private bool _busy;

    public RecordingPulseDot(Color background)
    {
        BackColor = background;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        AccessibleRole = AccessibleRole.None;

        _shift = new UiTween(this, 1f, 18f);
        AeroGlass.RegisterLayer(this, OnPaint, null);
    }

    /// <summary>
    /// Set color; busy (transcribing) keeps it solid and breathes faster,
    /// active (listening) breathes slower.
    /// </summary>
    public void SetState(Color color, bool pulsing, bool busy = false)
    {
        bool dirty = color != _color || pulsing != _pulsing || busy != _busy;
        // For the first state, while _color is still Transparent, no fade runs and the new colour
        // appears at once.
        if (dirty && _color != Color.Transparent)
        {
            // Start where the displayed hue/alpha actually is before changing target.
            var displayedColor = Shown;
            _fromColor = Color.FromArgb(255, displayedColor);
            _fromAlpha = displayedColor.A;
            _shift.Snap(0f);
            _shift.SetTarget(1f);
        }
        _color = color;
        _pulsing = pulsing;
        _busy = busy;
        // Pulsing needs a created handle and motion turned on; otherwise the dot stays at full
        // alpha and is repainted if it was dimmed.
        if (pulsing && UiMotion.Enabled && IsHandleCreated)
        {
            MotionScheduler.Register(this);
        }
        else
        {
            MotionScheduler.Unregister(this);
            dirty |= _alpha != 255;
            _alpha = 255;
        }
        if (dirty)
        {
            UiMotion.Invalidate(this);
        }
    }

    private Color Shown
    {
        get
        {
            float t = _shift.Value;
            var color = t >= 1f ? _color : UiMotion.Blend(_fromColor, _color, t);
            // Until the tween reaches 1, both hue and alpha are blended; after that the live pulse
            // alpha is shown directly.
            int alpha = t >= 1f ? _alpha : (int)Math.Round(UiMotion.Lerp(_fromAlpha, _alpha, t));
            return Color.FromArgb(Math.Clamp(alpha, 0, 255), color);
        }
    }

    public bool Tick(long timestamp)
    {
        // Returns false when there is nothing to animate, resetting alpha so a later paint is not
        // left dim.
        if (IsDisposed || !_pulsing || !UiMotion.Enabled || !Visible)
        {
            _alpha = 255;
            return false;
        }
        double now = (double)timestamp / Stopwatch.Frequency;
        double period = _busy ? 1.2 : PeriodSeconds;
        double phase = 0.5 + 0.5 * Math.Cos(now * 2 * Math.PI / (period * UiMotion.SlowMotionFactor));
        // Busy pulses between about 70 and 200 with a 1.2 s period, listening between 90 and 255
        // with a 1.6 s period, both stretched by SlowMotionFactor. For listening at phase 0, 90 /
        // 8 = 11.25 rounds to 11, giving 88; at phase 1 the result is 256, clamped to 255.
        int value = (int)Math.Round((_busy ? 70 + 130 * phase : 90 + 165 * phase) / AlphaStep) * AlphaStep;
        value = Math.Clamp(value, 0, 255);
        if (value != _alpha)
        {
            _alpha = value;
            UiMotion.Invalidate(this);
        }
        return true;
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
        {
            base.OnPaintBackground(eventArgs);
        }
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        OnPaintBackground(eventArgs);
        float dpiScale = DeviceDpi / 96f;
        // The dot is at most 10 device-independent pixels across, e.g. 15 px at 144 DPI, and
        // shrinks to fit a smaller client area.
        float diameter = Math.Min(Math.Min(ClientSize.Width, ClientSize.Height), 10 * dpiScale);
        if (diameter <= 0f)
        {
            return;
        }
        DrawingGraphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var brush = _paint.Brush(Shown);
        graphics.FillEllipse(brush, (ClientSize.Width - diameter) / 2f,
            (ClientSize.Height - diameter) / 2f, diameter, diameter);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops further ticks before the tween and the brush cache are disposed.
            MotionScheduler.Unregister(this);
            _shift.Dispose(); _paint.Dispose();
        }
        base.Dispose(disposing);
    }
}
