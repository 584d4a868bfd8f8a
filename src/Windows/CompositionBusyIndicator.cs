using System.Diagnostics;
using System.Drawing.Drawing2D;

namespace GaldaVio.Windows;

// An indeterminate busy indicator: a spinning arc (Spinner) or a strip sweeping across a track
// (Bar). The motion runs as a composition loop on one sprite; without composition a timer-driven
// painted fallback turns the same shape. With motion off the arc or strip stands still.
internal sealed class CompositionBusyIndicator : CompositionIndicatorControl
{
    private const int LoopMs = 1200;
    private readonly CompositionBusyVariant _variant;
    private System.Windows.Forms.Timer? _fallbackTimer;
    private long _fallbackStart;

    public CompositionBusyIndicator(EditorThemePalette theme, CompositionBusyVariant variant = CompositionBusyVariant.Bar)
        : base(theme)
    {
        _variant = variant;
        Size = variant == CompositionBusyVariant.Spinner ? new Size(18, 18) : new Size(160, 4);
        AccessibleName = "Busy";
    }

    private bool IsSpinner => _variant == CompositionBusyVariant.Spinner;

    protected override CompositionSprite? CreateSprite(CompositionLayerHost host)
    {
        RectangleF bounds = IsSpinner
            ? ClientRectangle
            : new RectangleF(0, 0, Math.Max(1, Width / 3f), Height);
        CompositionSprite? sprite = host.AddSprite(this, bounds, graphics =>
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (IsSpinner) PaintArc(graphics, 0);
            else PaintStrip(graphics, 0, bounds.Width);
        });
        sprite?.StartBusy(IsSpinner, Width);
        return sprite;
    }

    protected override void PaintTrack(Graphics graphics)
    {
        Color track = SystemInformation.HighContrast ? SystemColors.GrayText : Theme.TrackSubtle;
        if (IsSpinner)
        {
            float stroke = StrokeWidth;
            using var pen = new Pen(track, stroke);
            graphics.DrawEllipse(pen, RectangleF.Inflate(ClientRectangle, -stroke / 2, -stroke / 2));
            return;
        }
        using var brush = new SolidBrush(track);
        graphics.FillRectangle(brush, ClientRectangle);
    }

    protected override void PaintFallback(Graphics graphics)
    {
        // The phase runs 0..1 over one loop; it stays at 0 while the timer is stopped.
        float phase = _fallbackTimer is null
            ? 0
            : (float)((Stopwatch.GetElapsedTime(_fallbackStart).TotalMilliseconds / UiMotion.SlowMotionFactor % LoopMs) / LoopMs);
        if (IsSpinner) PaintArc(graphics, phase * 360f);
        else PaintStrip(graphics, phase * (Width + Width / 3f) - Width / 3f, Width / 3f);
    }

    private float StrokeWidth => Math.Max(1.5f, Math.Min(Width, Height) / 8f);

    private void PaintArc(Graphics graphics, float rotation)
    {
        float stroke = StrokeWidth;
        RectangleF ring = RectangleF.Inflate(new RectangleF(0, 0, Width, Height), -stroke / 2, -stroke / 2);
        if (ring.Width <= 0 || ring.Height <= 0) return;
        using var pen = new Pen(Theme.AccentIndicator, stroke) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        graphics.DrawArc(pen, ring, rotation - 90, 100);
    }

    private void PaintStrip(Graphics graphics, float left, float width)
    {
        using var fill = new SolidBrush(Theme.AccentIndicator);
        graphics.FillRectangle(fill, left, 0, width, Height);
    }

    protected override void StartFallback()
    {
        StopFallback();
        if (!UiMotion.Enabled || !UiMotion.MovementEnabled || SystemInformation.HighContrast) return;
        _fallbackStart = Stopwatch.GetTimestamp();
        _fallbackTimer = new System.Windows.Forms.Timer { Interval = 16 };
        _fallbackTimer.Tick += (_, _) => UiMotion.Invalidate(this);
        _fallbackTimer.Start();
    }

    protected override void StopFallback()
    {
        _fallbackTimer?.Stop();
        _fallbackTimer?.Dispose();
        _fallbackTimer = null;
    }
}
