/*
 * Draws a countdown as a ring that empties clockwise, always ending at twelve o'clock, around a
 * number that rolls from the old value to the new. With movement enabled, Start registers the dial
 * with MotionScheduler; Tick then repaints each frame, and the ring follows elapsed time since the
 * start timestamp. With movement off, the ring instead steps to remaining/total in a short
 * animation on each SetRemaining call. SetRemaining also drives the 320 ms digit roll and updates
 * the accessible name. Stop, also run when the handle is destroyed, cancels both animations and
 * unregisters.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace GaldaVio.Windows;

/// <summary>Capture countdown dial; its ring steps per second when motion is off.</summary>
internal sealed class CountdownDial : Control, IMotionFrame
{
    private const float RingDiameterDip = 116f;
    private const float RingStrokeDip = 5f;
    /// <summary>
    /// Digits travel 62% of the font height while rolling.
    /// </summary>
    private const float RollTravel = .62f;

    private readonly int _totalSeconds;
    private readonly Color _accent;
    private readonly Color _track;
    private int _remaining;
    private int _previous;
    private long _startTimestamp;
    private bool _running;
    private UiAnimation _rollAnimation;
    private UiAnimation _stepAnimation;
    /// <summary>
    /// Runs from 0 to 1 during a digit roll; 1 means settled, and the previous number is then not
    /// drawn.
    /// </summary>
    private float _roll = 1f;
    /// <summary>
    /// Ring fill used only when movement is off; 1 is a full ring.
    /// </summary>
    private float _steppedFraction = 1f;

    public CountdownDial(int totalSeconds, Color accent, Color track)
    {
        // Clamped to at least one second, so the remaining/total fraction never divides by zero.
        _totalSeconds = Math.Max(1, totalSeconds);
        _remaining = _totalSeconds;
        _previous = _totalSeconds;
        _accent = accent;
        _track = track;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        AccessibleRole = AccessibleRole.StaticText;
        UpdateAccessibleName();
    }

    public void Start()
    {
        _startTimestamp = Stopwatch.GetTimestamp();
        _running = true;
        // Registration happens only here, so Start must be called after the handle exists for the
        // ring to animate every frame.
        if (UiMotion.MovementEnabled && IsHandleCreated)
        {
            MotionScheduler.Register(this);
        }
    }

    public void Stop()
    {
        _running = false;
        MotionScheduler.Unregister(this);
        _rollAnimation?.Cancel();
        _stepAnimation?.Cancel();
    }

    public void SetRemaining(int seconds)
    {
        if (seconds == _remaining)
        {
            return;
        }
        // The old value is kept so OnPaint can roll it out while the new one rolls in.
        _previous = _remaining;
        _remaining = seconds;
        UpdateAccessibleName();
        _rollAnimation?.Cancel();
        _roll = 0f;
        // The roll runs even with movement off; OnPaint then uses zero offsets, so the digits only
        // cross-fade.
        _rollAnimation = UiAnimation.Run(this, 320, MotionEasing.Emphasized, value =>
        {
            _roll = value;
            UiMotion.Invalidate(this);
        });
        if (!UiMotion.MovementEnabled)
        {
            // Starting from the current stepped fraction lets an interrupted step continue
            // smoothly. With 5 seconds in total, moving to 3 remaining targets 0.6.
            var from = _steppedFraction;
            var to = (float)_remaining / _totalSeconds;
            _stepAnimation?.Cancel();
            _stepAnimation = UiAnimation.Run(this, 120, MotionEasing.Standard, value =>
            {
                _steppedFraction = UiMotion.Lerp(from, to, value);
                UiMotion.Invalidate(this);
            });
        }
    }

    public bool Tick(long timestamp)
    {
        if (IsDisposed || !_running || !UiMotion.MovementEnabled)
        {
            return false;
        }
        UiMotion.Invalidate(this);
        // Keeps the dial scheduled until elapsed time reaches the total; with 3 seconds, it
        // returns false from 3.0 s on.
        return Stopwatch.GetElapsedTime(_startTimestamp, timestamp).TotalSeconds < _totalSeconds;
    }

    protected override void OnHandleDestroyed(EventArgs e)
    {
        Stop();
        base.OnHandleDestroyed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var graphics = e.Graphics;
        graphics.Clear(BackColor);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        var dpi = DeviceDpi / 96f;
        var stroke = RingStrokeDip * dpi;
        // At 96 DPI in a 100×100 control, stroke is 5 and diameter is min(116, 90) = 90. A
        // diameter of 20 or less draws nothing beyond the cleared background.
        var diameter = Math.Min(RingDiameterDip * dpi, Math.Min(Width, Height) - stroke * 2f);
        if (diameter <= stroke * 4f)
        {
            return;
        }
        var ring = new RectangleF((Width - diameter) / 2f, (Height - diameter) / 2f, diameter, diameter);
        using (var pen = new Pen(_track, stroke))
        {
            graphics.DrawEllipse(pen, ring);
        }
        var remaining = RemainingFraction();
        if (remaining > .0005f)
        {
            using var pen = new Pen(_accent, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            var sweep = 360f * remaining;
            // The arc always ends at twelve o'clock. With 0.25 remaining, the sweep is 90°
            // starting at 180°, covering nine to twelve o'clock. The 0.0005 threshold skips a
            // sliver that the round caps would draw as a dot.
            graphics.DrawArc(pen, ring, -90f + (360f - sweep), sweep);
        }
        var inset = RectangleF.Inflate(ring, -stroke - 2f * dpi, -stroke - 2f * dpi);
        // Text bounds span three diameters centered on the ring, while the round clip on the inset
        // limits what shows to the inside of the stroke.
        var textBounds = Rectangle.Round(new RectangleF(ring.X - diameter, ring.Y, diameter * 3f, diameter));
        var travel = Font.GetHeight(graphics) * RollTravel;
        var moves = UiMotion.MovementEnabled;
        SmoothGraphics.ClipRounded(graphics, inset, Math.Min(inset.Width, inset.Height) / 2f, clipped =>
        {
            if (_roll < 1f)
            {
                // The old number slides up by roll × travel and fades while roll goes from 0 to
                // 0.5. The new one rises from travel below and fades in while roll goes from 0.25
                // to 1.
                DrawNumber(clipped, _previous, textBounds, moves ? -travel * _roll : 0f, 1f - UiMotion.SmoothStep(_roll / .5f));
            }
            DrawNumber(clipped, _remaining, textBounds, moves ? travel * (1f - _roll) : 0f, UiMotion.SmoothStep((_roll - .25f) / .75f));
        });
    }

    private void DrawNumber(Graphics graphics, int value, Rectangle bounds, float offsetY, float opacity)
    {
        // An opacity of 0.2 gives alpha 51; at zero alpha nothing is drawn.
        var alpha = (int)Math.Round(255f * Math.Clamp(opacity, 0f, 1f));
        if (alpha <= 0)
        {
            return;
        }
        // Save and Restore undo the translation even if drawing throws, so each number starts
        // untranslated.
        var state = graphics.Save();
        try
        {
            graphics.TranslateTransform(0f, offsetY);
            AppTypography.DrawText(graphics, value.ToString(CultureInfo.InvariantCulture), Font, bounds, Color.FromArgb(alpha, ForeColor), StringAlignment.Center, StringAlignment.Center, false, false);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private float RemainingFraction()
    {
        // With movement off, the ring ignores elapsed time. Before Start it shows full. Otherwise
        // 5 s total and 2 s elapsed gives 0.6, clamped to 0 once time runs over.
        if (!UiMotion.MovementEnabled)
        {
            return _steppedFraction;
        }
        if (!_running)
        {
            return 1f;
        }
        var elapsed = Stopwatch.GetElapsedTime(_startTimestamp).TotalSeconds;
        return (float)Math.Clamp(1d - elapsed / _totalSeconds, 0d, 1d);
    }

    private void UpdateAccessibleName()
    {
        AccessibleName = FormattableString.Invariant($"Capture countdown, {_remaining}");
        // Clients are notified only when a handle exists; the constructor sets the name before one
        // does.
        if (IsHandleCreated)
        {
            AccessibilityNotifyClients(AccessibleEvents.NameChange, -1);
        }
    }
}
