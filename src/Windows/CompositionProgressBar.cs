/*
 * Shows a fraction between 0 and 1 as an accent-coloured strip over a subtle track. With
 * composition, the sprite covers the whole client area and its horizontal scale, anchored at the
 * left edge, equals the value. Without it, _displayed is eased toward the value and the strip is
 * painted Width × _displayed pixels wide.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GaldaVio.Windows;

// The composition form of a progress bar: a fill strip animated on scale.x over a
// painted track, with a software fallback. Values are clamped to the unit interval.
internal sealed class CompositionProgressBar : CompositionIndicatorControl
{
    private float _value;
    private float _displayed;
    private UiAnimation? _fallback;

    public int AnimationDurationMs { get; set; } = 200;

    public CompositionProgressBar(EditorThemePalette theme) : base(theme)
    {
        Size = new Size(160, 6);
        AccessibleName = "Progress";
    }

    public float Value
    {
        get => _value;
        set
        {
            // Example: 1.5 becomes 1, -0.2 becomes 0, and NaN or infinity becomes 0. An unchanged
            // value returns before any announcement or animation.
            float clamped = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
            if (_value == clamped) return;
            _value = clamped;
            // For example, 0.5 is described as 50 percent.
            AccessibleDescription = $"{Math.Round((double)(clamped * 100f))} percent";
            if (IsHandleCreated) AccessibilityNotifyClients(AccessibleEvents.ValueChange, -1);
            CompositionSprite? sprite = Sprite;
            if (sprite is not null && sprite.IsAvailable) AnimateTarget(sprite);
            else StartFallback();
        }
    }

    protected override CompositionSprite? CreateSprite(CompositionLayerHost host)
    {
        CompositionSprite? sprite = host.AddSprite(this, ClientRectangle, graphics =>
        {
            using var fill = new SolidBrush(Theme.AccentIndicator);
            graphics.FillRectangle(fill, ClientRectangle);
        });
        // Set with zero duration, so a rebuilt sprite appears at the current width at once.
        sprite?.AnimateScale(new PointF(_value, 1f), PointF.Empty, 0);
        return sprite;
    }

    private void AnimateTarget(CompositionSprite sprite)
    {
        // Centred at the origin, so a value of 0.4 shows the leftmost 40% of the strip.
        sprite.AnimateScale(new PointF(_value, 1f), PointF.Empty, AnimationDurationMs);
        if (UiMotion.Enabled && !UiMotion.MovementEnabled)
        {
            // Value-change pulse: 0.3 -> 1.0, 120 ms, no travel (reduced motion).
            sprite.AnimateOpacity(0.3f, 0);
            sprite.AnimateOpacity(1f, 120);
        }
    }

    protected override void PaintTrack(Graphics graphics)
    {
        using var track = new SolidBrush(SystemInformation.HighContrast ? SystemColors.GrayText : Theme.TrackSubtle);
        graphics.FillRectangle(track, ClientRectangle);
    }

    protected override void PaintFallback(Graphics graphics)
    {
        using var fill = new SolidBrush(Theme.AccentIndicator);
        graphics.FillRectangle(fill, 0, 0, Width * _displayed, Height);
    }

    protected override void StartFallback()
    {
        _fallback?.Cancel();
        // Starts from what is currently drawn, so a new value mid-animation continues from there
        // instead of jumping.
        float from = _displayed;
        // Duration drops to 0 when movement is off or high contrast is on.
        int duration = UiMotion.MovementEnabled && !SystemInformation.HighContrast ? AnimationDurationMs : 0;
        _fallback = UiAnimation.Run(this, duration, MotionEasing.Standard, amount =>
        {
            _displayed = UiMotion.Lerp(from, _value, amount);
            UiMotion.Invalidate(this);
        });
    }

    protected override void StopFallback()
    {
        _fallback?.Cancel();
        _fallback = null;
    }
}
