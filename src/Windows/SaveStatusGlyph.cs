/*
 * Draws a save-progress glyph driven by a three-phase state machine (Done, Busy, Settle). Begin
 * enters Busy and stamps the start time. Finish stores the outcome and a callback, then either
 * settles at once or leaves Tick to settle after MinimumBusyMs. Tick advances _now, moves Busy to
 * Settle and Settle to Done, and invalidates, while OnPaint reads only _phase, _now, _settleStart
 * and _ok to choose between the busy animation and the result mark. Settle is the only place the
 * callback runs, and it clears _settled before invoking it so the callback fires at most once per
 * Finish.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

/// <summary>The Advanced Editor save indicator: a spinning thin arc plus a traveling
/// comet while a save runs (1 s minimum, so it is always felt), then the arc sweeps
/// once and the checkmark or cross draws itself. Reduced motion swaps the movement
/// for a softly pulsing pair of arcs and fades the result in.</summary>
internal sealed class SaveStatusGlyph : Control, IMotionFrame, IThemedControl
{
    /// <summary>
    /// The minimum is enforced only on the Tick path; a Finish that settles instantly ignores it.
    /// </summary>
    public const int MinimumBusyMs = 1_000;
    /// <summary>
    /// One settle run covers both the ring sweep (first 40% of progress) and the mark (last 60%);
    /// at slow-motion factor 1 the ring completes at 208 ms.
    /// </summary>
    private const double SettleMs = 520;

    /// <summary>
    /// Done is the enum default, so a new glyph starts idle and paints a finished mark.
    /// </summary>
    private enum Phase { Done, Busy, Settle }

    private Phase _phase;
    private long _busyStart, _settleStart;
    private bool _finishRequested, _finishOk;
    private Action? _settled;
    private long _now;
    private Color _accent, _danger, _muted;

    public SaveStatusGlyph(EditorThemePalette theme)
    {
        // With _ok true, the idle glyph shows the accent checkmark rather than the danger cross.
        _ok = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw |
            ControlStyles.SupportsTransparentBackColor, true);
        AccessibleRole = AccessibleRole.None;
        ApplyTheme(theme);
        AeroGlass.RegisterLayer(this, OnPaint);
    }

    private bool _ok;

    public bool IsBusy => _phase == Phase.Busy;

    public void ApplyTheme(EditorThemePalette theme)
    {
        _accent = theme.Accent;
        _danger = theme.StatusDanger;
        _muted = theme.MutedText;
        BackColor = theme.ShellTop;
        UiMotion.Invalidate(this);
    }

    /// <summary>The save request begins (also restarts busy after a superseded save).</summary>
    public void Begin()
    {
        _finishRequested = false;
        _settled = null;
        // Because _busyStart is kept, the 1 s minimum counts from the first request; the two lines
        // above still discard a pending outcome from the superseded save.
        if (_phase == Phase.Busy) return; // later queued save: the same run continues
        _phase = Phase.Busy;
        // _now is set here too so a paint before the first Tick computes angles from the current
        // time.
        _busyStart = _now = Stopwatch.GetTimestamp();
        Animate();
        UiMotion.Invalidate(this);
    }

    private void Animate()
    {
        // Registers only when there is something to animate and the control can paint;
        // OnVisibleChanged calls this again once the control is shown.
        if (_phase != Phase.Done && UiMotion.Enabled && IsHandleCreated && Visible)
            MotionScheduler.Register(this);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) return; // the registry already skipped frames while hidden
        // Refreshes _now so the first frame after being hidden does not draw stale angles.
        _now = Stopwatch.GetTimestamp();
        Animate();
    }

    /// <summary>The outcome is known; switches to the result once the minimum had passed.</summary>
    public void Finish(bool ok, Action? settled)
    {
        _finishOk = ok;
        _settled = settled;
        _finishRequested = true;
        // Not Busy means there is nothing to wait for; with motion disabled or no handle, Animate
        // registered nothing, so the outcome is applied immediately.
        if (_phase != Phase.Busy || !UiMotion.Enabled || !IsHandleCreated)
            Settle(Stopwatch.GetTimestamp(), instant: true);
    }

    public bool Tick(long timestamp)
    {
        // Returns false without advancing time; being shown again re-registers through
        // OnVisibleChanged.
        if (IsDisposed || !Visible)
            return false;

        _now = timestamp;
        if (_phase == Phase.Busy)
        {
            // For example, a Finish 300 ms after Begin is applied on the first tick at or after
            // 1,000 ms.
            if (_finishRequested && Stopwatch.GetElapsedTime(_busyStart, timestamp).TotalMilliseconds >= MinimumBusyMs)
                Settle(timestamp, instant: false);
            UiMotion.Invalidate(this);
            return true;
        }

        if (_phase == Phase.Settle)
        {
            // With a slow-motion factor of 2, settling lasts 1,040 ms before the phase becomes
            // Done.
            if (Stopwatch.GetElapsedTime(_settleStart, timestamp).TotalMilliseconds >= SettleMs * UiMotion.SlowMotionFactor)
            {
                _phase = Phase.Done;
                UiMotion.Invalidate(this);
                return false;
            }
            UiMotion.Invalidate(this);
            return true;
        }

        return false;
    }

    private void Settle(long timestamp, bool instant)
    {
        _finishRequested = false;
        // _ok changes only here, so the result colour and shape stay fixed during Busy.
        _ok = _finishOk;
        _settleStart = timestamp;
        // An instant settle goes straight to Done, which paints the complete mark at progress 1.
        _phase = instant ? Phase.Done : Phase.Settle;
        // the editor status label changes only here, so the caption and glyph move together
        Action? settled = _settled;
        _settled = null;
        settled?.Invoke();
        UiMotion.Invalidate(this);
    }

    protected override void OnPaintBackground(PaintEventArgs eventArgs)
    {
        if (!AeroGlass.PaintBehind(this, eventArgs.Graphics))
            base.OnPaintBackground(eventArgs);
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        OnPaintBackground(eventArgs);
        float scale = DeviceDpi / 96f;
        int minSide = Math.Min(ClientSize.Width, ClientSize.Height);
        // This check comes after the background is drawn, so a collapsed control still paints its
        // backdrop.
        if (minSide <= 0) return;

        Graphics graphics = eventArgs.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        PointF center = new(ClientSize.Width / 2f, ClientSize.Height / 2f);
        // The 2-pixel inset, scaled by DPI, keeps the round-capped strokes of up to 2.2 pixels
        // inside the client area.
        float radius = minSide / 2f - 2f * scale;
        // Animation angles come from absolute time rather than time since Begin, so a restarted
        // busy run continues smoothly.
        double seconds = (double)_now / Stopwatch.Frequency;

        switch (_phase)
        {
            case Phase.Busy:
                PaintBusy(graphics, center, radius, scale, seconds);
                break;
            case Phase.Settle:
                float t = (float)Math.Clamp(Stopwatch.GetElapsedTime(_settleStart, _now).TotalMilliseconds /
                    (SettleMs * UiMotion.SlowMotionFactor), 0, 1);
                // With reduced motion, the full mark is drawn at once and only its opacity eases
                // in.
                if (UiMotion.MovementEnabled)
                    PaintResult(graphics, center, radius, scale, t);
                else
                    PaintResult(graphics, center, radius, scale, progress: 1f, opacity: Ease(t));
                break;
            default:
                PaintResult(graphics, center, radius, scale, progress: 1f);
                break;
        }
    }

    private void PaintBusy(Graphics graphics, PointF center, float radius, float scale, double seconds)
    {
        RectangleF bounds = Rect(center, radius);
        using (Pen track = new(Color.FromArgb(60, _muted), 1.5f * scale))
            graphics.DrawEllipse(track, bounds);

        double cycle = 1.2 * UiMotion.SlowMotionFactor;
        if (!UiMotion.MovementEnabled)
        {
            // phase runs 0 to 1 each cycle and is folded into a 0→1→0 triangle; phase 0.25 gives
            // 0.5 before smoothing, and pulse spans 0.3 to 1.
            float phase = (float)(seconds / cycle % 1);
            float pulse = 0.3f + 0.7f * UiMotion.SmoothStep(phase < 0.5f ? phase * 2 : (1 - phase) * 2);
            using Pen ring = new(Color.FromArgb((int)Math.Round(255 * pulse), _accent), 2.2f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            graphics.DrawArc(ring, bounds, -90, 200);
            using Pen inner = new(Color.FromArgb((int)Math.Round(160 * pulse), _accent), 1.6f * scale)
            {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            graphics.DrawArc(inner, Rect(center, radius * 0.52f), 90, 110);
            return;
        }

        // The wave period is twice the cycle, so the sweep grows and shrinks between 60 and 250
        // degrees every 2.4 s at factor 1.
        double wave = 0.5 + 0.5 * Math.Sin(seconds * (2 * Math.PI) / (cycle * 2));
        // The head turns once per cycle; drawing from arcStart minus the sweep keeps the head at
        // arcStart.
        float arcStart = (float)((seconds * 360 / cycle) % 360);
        float arcSweep = (float)(60 + 190 * wave);
        using (Pen arc = new(_accent, 2.2f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawArc(arc, bounds, arcStart - arcSweep, arcSweep);

        // a small comet circling the other way, at 1.5 times the period
        RectangleF cometBounds = Rect(center, radius * 0.52f);
        // The negated angle turns the comet counter to the main arc.
        float cometAngle = (float)(-(seconds * 360 / (cycle * 1.5)) % 360);
        // The comet's alpha falls from 220 to 110 as the wave rises, while the centre dot's alpha
        // rises from 120 to 240.
        using (Pen comet = new(Color.FromArgb((int)(110 + 110 * (1 - wave)), _accent), 1.6f * scale)
        { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawArc(comet, cometBounds, cometAngle, 110);
        using SolidBrush dot = new(Color.FromArgb((int)(120 + 120 * wave), _accent));
        float dotSize = 1.4f * scale;
        graphics.FillEllipse(dot, center.X - dotSize, center.Y - dotSize, dotSize * 2, dotSize * 2);
    }

    private void PaintResult(Graphics graphics, PointF center, float radius, float scale, float progress, float opacity = 1)
    {
        Color color = Color.FromArgb((int)Math.Round(255 * Math.Clamp(opacity, 0, 1)), _ok ? _accent : _danger);
        RectangleF bounds = Rect(center, radius);
        // The ring fills over the first 40% of progress; progress 0.2 gives Ease(0.5), or 0.875 of
        // the circle.
        float ringProgress = Ease(Math.Clamp(progress / 0.4f, 0, 1));
        using (Pen track = new(Color.FromArgb(60, _muted), 1.5f * scale))
            graphics.DrawEllipse(track, bounds);
        using (Pen ring = new(color, 2f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            graphics.DrawArc(ring, bounds, -90, 359.9f * ringProgress);

        // The mark starts at progress 0.4; for example, progress 0.7 maps to 0.5, and Ease gives
        // 0.875.
        float markProgress = Ease(Math.Clamp((progress - 0.4f) / 0.6f, 0, 1));
        if (markProgress <= 0) return;

        // a settle overshoot: 1 → 1.14 → 1
        float scaleK = 1f + 0.14f * (float)Math.Sin(markProgress * Math.PI);
        float unit = radius * scaleK;
        // Coordinates are fractions of the scaled radius; the check is one three-point polyline,
        // and the cross is two separate two-point strokes.
        PointF[] points = _ok
            ? [Offset(center, unit, -0.40f, 0.02f), Offset(center, unit, -0.12f, 0.32f), Offset(center, unit, 0.42f, -0.28f)]
            : [Offset(center, unit, -0.30f, -0.30f), Offset(center, unit, 0.30f, 0.30f),
                Offset(center, unit, 0.30f, -0.30f), Offset(center, unit, -0.30f, 0.30f)];

        using Pen mark = new(color, 2.2f * scale) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        if (_ok)
        {
            DrawPartial(graphics, mark, points, markProgress);
            return;
        }

        // The first cross stroke draws during the first half and the second during the rest;
        // markProgress 0.75 gives 1 and 0.5.
        float firstHalf = Math.Clamp(markProgress * 2, 0, 1);
        float secondHalf = Math.Clamp(markProgress * 2 - 1, 0, 1);
        DrawPartial(graphics, mark, [points[0], points[1]], firstHalf);
        if (secondHalf > 0)
            DrawPartial(graphics, mark, [points[2], points[3]], secondHalf);
    }

    private static void DrawPartial(Graphics graphics, Pen pen, PointF[] points, float fraction)
    {
        // The total path length lets fraction apply to the whole polyline rather than to each leg.
        float legs = 0;
        for (int i = 1; i < points.Length; i++)
            legs += Distance(points[i - 1], points[i]);

        float visible = legs * fraction;
        List<PointF> drawn = [points[0]];
        for (int i = 1; i < points.Length && visible > 0; i++)
        {
            float length = Distance(points[i - 1], points[i]);
            if (visible >= length)
            {
                drawn.Add(points[i]);
                visible -= length;
                continue;
            }

            // The leg that holds the cut-off point is interpolated, and no later leg is drawn.
            float remaining = visible / length;
            drawn.Add(new PointF(
                points[i - 1].X + (points[i].X - points[i - 1].X) * remaining,
                points[i - 1].Y + (points[i].Y - points[i - 1].Y) * remaining));
            break;
        }

        // A fraction of 0 leaves only the start point, so nothing is drawn.
        if (drawn.Count > 1)
            graphics.DrawLines(pen, drawn.ToArray());
    }

    private static float Distance(PointF a, PointF b) =>
        (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    private static PointF Offset(PointF center, float unit, float x, float y) =>
        new(center.X + x * unit, center.Y + y * unit);

    private static RectangleF Rect(PointF center, float radius) =>
        new(center.X - radius, center.Y - radius, radius * 2, radius * 2);

    /// <summary>
    /// Cubic ease-out that starts fast and settles slowly; Ease(0.5) is 0.875.
    /// </summary>
    private static float Ease(float t) => 1 - (1 - t) * (1 - t) * (1 - t);

    protected override void Dispose(bool disposing)
    {
        // Unregistering stops scheduled ticks, and Tick separately returns false once IsDisposed
        // is set.
        if (disposing) MotionScheduler.Unregister(this);
        base.Dispose(disposing);
    }
}
