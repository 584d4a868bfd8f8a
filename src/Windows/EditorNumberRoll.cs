/*
 * Shows a number box's value change as a short vertical roll drawn over the box: the old text
 * slides up and out while the new text slides in from below. ShowValue copies the field's font and
 * colors and brings the overlay to the front. It then tries two composition sprites first, falls
 * back to a painted 120 ms animation driven by _progress, and otherwise draws the new value still.
 * A generation counter, bumped by every Cancel, makes callbacks from a superseded roll return
 * without touching state. Focus in the field, hiding or disposing stops the roll and hides the
 * overlay.
 */
namespace GaldaVio.Windows;

internal sealed class EditorNumberRoll : Control
{
    private string _before = string.Empty;
    private string _after = string.Empty;
    /// <summary>
    /// 1 means the roll is at rest, and OnPaint then draws only _after.
    /// </summary>
    private float _progress = 1f;
    private UiAnimation? _animation;
    private CompositionSprite? _oldSprite;
    private CompositionSprite? _newSprite;
    /// <summary>
    /// Each animation callback captures this value, and Cancel increments it so callbacks from an
    /// older roll see a mismatch and do nothing.
    /// </summary>
    private int _generation;

    public EditorNumberRoll()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        Disposed += (_, _) => Stop();
        VisibleChanged += (_, _) =>
        {
            if (!Visible)
            {
                Stop();
            }
        };
    }

    /// <summary>True while a roll is moving, painted or as compositor sprites.</summary>
    public bool IsAnimating => _animation is { IsRunning: true } || _oldSprite is not null;

    /// <summary>Rolls a number box's change, each value written as the box writes it.</summary>
    public void ShowValue(decimal? before, decimal? after, ModernNumberBox field, bool animate) =>
        ShowValue(FormatValue(before, field), FormatValue(after, field), field, animate);

    /// <summary>
    /// Formats with the box's DecimalPlaces in the current culture, so 2 places gives "F2" and 3.5
    /// shows as 3.50 with the culture's separator. Null becomes an empty string.
    /// </summary>
    private static string FormatValue(decimal? value, ModernNumberBox field) =>
        value?.ToString("F" + field.DecimalPlaces, System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    public void ShowValue(string before, string after, Control field, bool animate)
    {
        // While the field has focus, no roll runs and the overlay is hidden.
        if (field.ContainsFocus)
        {
            Stop();
            return;
        }

        // Drops any roll in progress and invalidates its callbacks before the new values are
        // stored.
        Cancel();
        _before = before;
        _after = after;
        _progress = 1f;
        DpiLayout.ShareFont(field, this);
        BackColor = field.BackColor;
        ForeColor = field.ForeColor;
        // Shows and raises the overlay unless it is already visible and either at child index 0 or
        // without a parent; a null parent makes the pattern match null, so no raise happens.
        if (!Visible || Parent?.Controls.GetChildIndex(this) is not (null or 0))
        {
            Visible = true;
            BringToFront();
        }

        // Read after Cancel's increment, so only this call's callbacks match it.
        var generation = _generation;
        // Sprites are tried first, and the painted animation runs only if sprite creation fails.
        // Neither runs for equal text, a hidden field or disabled motion, which leaves a still
        // draw of the new value.
        if (animate && UiMotion.MovementEnabled && field.Visible && before != after &&
            TryStartSprites(before, after, generation))
        {
            Invalidate();
            return;
        }
        if (animate && UiMotion.MovementEnabled && field.Visible && before != after)
        {
            _animation = UiAnimation.Run(this, 120, MotionEasing.Standard, progress =>
            {
                if (generation != _generation)
                {
                    return;
                }

                _progress = progress;
                UiMotion.Invalidate(this);
            });
        }

        Invalidate();
    }

    private bool TryStartSprites(string before, string after, int generation)
    {
        if (!IsHandleCreated || Width <= 0 || Height <= 0)
        {
            return false;
        }

        var bounds = new RectangleF(0, 0, Width, Height);
        var oldSprite = CompositionSprites.Create(this, bounds, graphics =>
            DrawValue(graphics, before, Rectangle.Ceiling(bounds)));
        var newSprite = oldSprite is null ? null : CompositionSprites.Create(this, bounds, graphics =>
            DrawValue(graphics, after, Rectangle.Ceiling(bounds)));
        // If either sprite cannot be made, whichever one was made is disposed and the caller falls
        // back to the painted path.
        if (oldSprite is null || newSprite is null)
        {
            oldSprite?.Dispose();
            newSprite?.Dispose();
            return false;
        }

        _oldSprite = oldSprite;
        _newSprite = newSprite;
        // The old text rises one full height while fading out. The new text is snapped one height
        // below with a zero-length animation, then slides to offset zero over the same 120 ms.
        oldSprite.AnimateOffset(new PointF(0f, -Height), 120, MotionEasing.Standard);
        oldSprite.AnimateOpacity(0f, 120, MotionEasing.Standard);
        newSprite.AnimateOffset(new PointF(0f, Height), 0, MotionEasing.Emphasized);
        newSprite.AnimateOffset(PointF.Empty, 120, MotionEasing.Standard, () =>
        {
            if (generation != _generation)
            {
                return;
            }

            EndSprites();
            Invalidate();
        });
        return true;
    }

    private void EndSprites()
    {
        _oldSprite?.Dispose();
        _newSprite?.Dispose();
        _oldSprite = null;
        _newSprite = null;
    }

    public void Stop()
    {
        Cancel();
        if (Visible)
        {
            Visible = false;
        }
    }

    private void Cancel()
    {
        _generation++;
        _animation?.Cancel();
        _animation = null;
        EndSprites();
    }

    protected override void OnPaint(PaintEventArgs eventArgs)
    {
        // While sprites carry the roll, the control paints only its background, and skips even
        // that during an AeroGlass layer pass.
        if (_newSprite is not null)
        {
            if (!AeroGlass.IsPaintingLayer)
            {
                eventArgs.Graphics.Clear(BackColor);
            }
            return;
        }
        // At progress p the old text is shifted up by p·Height and the new text sits (1−p)·Height
        // below. With a height of 24 and p = 0.25, that gives −6 and +18.
        var progress = UiMotion.MovementEnabled ? Math.Clamp(_progress, 0f, 1f) : 1f;
        var bounds = ClientRectangle;
        if (progress < 1f)
        {
            var outgoing = bounds;
            outgoing.Offset(0, -(int)Math.Round(Height * progress));
            DrawValue(eventArgs.Graphics, _before, outgoing);
            bounds.Offset(0, (int)Math.Round(Height * (1f - progress)));
        }
        DrawValue(eventArgs.Graphics, _after, bounds);
    }

    private void DrawValue(Graphics graphics, string value, Rectangle bounds)
        => AppTypography.DrawText(
            graphics,
            value,
            Font,
            bounds,
            ForeColor,
            StringAlignment.Far,
            StringAlignment.Center,
            false,
            false);
}
