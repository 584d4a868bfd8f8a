using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace GaldaVio.Windows;

/// <summary>
/// Draws one keyed highlight that slides between targets and fades in and out. Two separate
/// animations run it: travel moves the position and level sets the opacity. Each frame reports the
/// area to repaint through the damage callback.
/// </summary>
internal sealed class HoverGlide
{
    /// <summary>
    /// Slide duration in milliseconds for a normal move; a quick move uses 90.
    /// </summary>
    private const int TravelMs = 170;
    private readonly Control _surface;
    private readonly Action<RectangleF> _damage;
    private object? _key;
    /// <summary>
    /// Re-invoked on every Bounds read, so a target that moves or resizes mid-animation is still
    /// followed.
    /// </summary>
    private Func<RectangleF>? _target;
    private RectangleF _from;
    /// <summary>
    /// At 1 the slide is finished and Bounds returns the target unchanged.
    /// </summary>
    private float _travel = 1f;
    private float _level;
    private float _levelFrom;
    private float _levelTo;
    private UiAnimation? _travelAnimation;
    private UiAnimation? _levelAnimation;
    /// <summary>
    /// The previous inflated bounds, kept so the next damage also covers the area the highlight is
    /// leaving.
    /// </summary>
    private RectangleF _lastDamage;

    public HoverGlide(Control surface, Action<RectangleF> damage)
    {
        _surface = surface;
        _damage = damage;
    }

    public static HoverGlide ForRows(Control parent)
    {
        ArgumentNullException.ThrowIfNull(parent);
        // The highlight is painted beneath child rows, so every visible child overlapping the
        // damaged area must repaint too.
        return new HoverGlide(parent, area =>
        {
            foreach (Control control in parent.Controls)
            {
                if (control.Visible && area.IntersectsWith(control.Bounds))
                    UiMotion.Invalidate(control);
            }
        });
    }

    public object? Key => _key;

    public void Enter(Control row)
    {
        ArgumentNullException.ThrowIfNull(row);
        MoveTo(row, () =>
        {
            // An empty rectangle makes Bounds empty, so Paint draws nothing once the row is gone,
            // hidden or reparented.
            if (row.IsDisposed || !row.Visible || !ReferenceEquals(row.Parent, _surface)) return RectangleF.Empty;
            // Half a pixel scaled by DPI: at 144 DPI the inset is 0.75 on each side.
            float inset = .5f * row.DeviceDpi / 96f;
            return RectangleF.Inflate(row.Bounds, -inset, -inset);
        });
    }

    public void MoveTo(object key, Func<RectangleF> bounds, bool quick = false)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(bounds);
        // Repeated calls for the current key, such as from every paint, must not restart the
        // slide.
        if (Equals(key, _key)) return;

        RectangleF previous = Bounds;
        // Glide from the old spot only if the highlight was actually visible there. Otherwise it
        // appears at the target and only fades in.
        bool hadBounds = _level > .02f && !previous.IsEmpty;
        _travelAnimation?.Cancel();
        _travelAnimation = null;
        _key = key;
        _target = bounds;
        if (!hadBounds || !UiMotion.MovementEnabled || SystemInformation.HighContrast)
        {
            _travel = 1f;
        }
        else
        {
            _from = previous;
            _travel = 0f;
            _travelAnimation = UiAnimation.Run(_surface, quick ? 90 : TravelMs, MotionEasing.Linear,
                progress => { _travel = progress; Damage(); });
        }

        // After a Leave that is still fading out, this reverses the fade from the current level
        // rather than from zero.
        FadeTo(1f);
        Damage();
    }

    public void Leave(object key)
    {
        // Ignores a late leave from an item that is no longer current, for example row A leaving
        // after row B already entered.
        if (Equals(key, _key)) Leave();
    }

    public void Leave()
    {
        if (_key is null) return;
        // _target is kept so the fade-out is still drawn at the last position.
        _key = null;
        FadeTo(0f);
    }

    /// <summary>
    /// Clears everything at once without reporting damage.
    /// </summary>
    public void Reset()
    {
        _travelAnimation?.Cancel();
        _levelAnimation?.Cancel();
        _travelAnimation = null;
        _levelAnimation = null;
        _key = null;
        _target = null;
        _travel = 1f;
        _level = _levelFrom = _levelTo = 0f;
        _lastDamage = RectangleF.Empty;
    }

    public float Paint(Graphics graphics, PointF origin, SizeF size, Color color, float radius)
    {
        ArgumentNullException.ThrowIfNull(graphics);
        // Returns zero coverage whenever nothing is drawn.
        if (_level <= 0f) return 0f;
        RectangleF bounds = Bounds;
        if (bounds.IsEmpty) return 0f;
        bounds.Offset(-origin.X, -origin.Y);
        RectangleF clip = RectangleF.Intersect(bounds, new RectangleF(PointF.Empty, size));
        if (clip.Width <= 0f || clip.Height <= 0f) return 0f;

        SmoothingMode original = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corner radius is capped at half the shorter side so the path stays valid.
        using (GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, Math.Min(radius, Math.Min(bounds.Width, bounds.Height) / 2f)))
        using (SolidBrush brush = new(Color.FromArgb((int)MathF.Round(color.A * _level), color)))
            graphics.FillPath(brush, path);
        graphics.SmoothingMode = original;
        // Coverage is level times the visible share of the height. With level 0.8, bounds height
        // 20 and 10 rows visible, the result is 0.8 * 10 / 20 = 0.4.
        return _level * Math.Clamp(clip.Height / Math.Max(1f, Math.Min(bounds.Height, size.Height)), 0f, 1f);
    }

    private RectangleF Bounds
    {
        get
        {
            RectangleF target = _target?.Invoke() ?? RectangleF.Empty;
            if (target.IsEmpty || _travel >= 1f) return target;
            // The edge in the direction of travel leads and the other trails, so the bar stretches
            // and then contracts. At travel 0.5, leadT is about 0.98 and trailT about 0.40.
            bool downward = target.Y >= _from.Y;
            float leadT = EaseOut(Math.Clamp(_travel * 1.5f, 0f, 1f));
            float trailT = EaseInOut(Math.Clamp((_travel - .12f) / .88f, 0f, 1f));
            float top = UiMotion.Lerp(_from.Top, target.Top, downward ? trailT : leadT);
            float bottom = UiMotion.Lerp(_from.Bottom, target.Bottom, downward ? leadT : trailT);
            float progress = EaseOut(_travel);
            return new RectangleF(UiMotion.Lerp(_from.X, target.X, progress), top,
                UiMotion.Lerp(_from.Width, target.Width, progress), Math.Max(1f, bottom - top));
        }
    }

    private void FadeTo(float level)
    {
        // Skip when already heading to this level with a fade running, or already there.
        if (_levelTo == level && (_levelAnimation is { IsRunning: true } || _level == level)) return;
        _levelAnimation?.Cancel();
        _levelAnimation = null;
        _levelFrom = _level;
        _levelTo = level;
        // From and to are stored even without an animation, so the check above still works on the
        // next call.
        if (_level == level) return;
        _levelAnimation = UiAnimation.Run(_surface, 120, MotionEasing.Standard, progress =>
        {
            _level = UiMotion.Lerp(_levelFrom, _levelTo, progress);
            Damage();
        });
    }

    private void Damage()
    {
        RectangleF bounds = Bounds;
        if (!bounds.IsEmpty) bounds.Inflate(2f, 2f);
        // The union covers both erasing the old spot and drawing the new one.
        RectangleF damage = _lastDamage.IsEmpty ? bounds : bounds.IsEmpty ? _lastDamage : RectangleF.Union(_lastDamage, bounds);
        _lastDamage = bounds;
        if (!damage.IsEmpty && !_surface.IsDisposed) _damage(damage);
    }

    private static float EaseOut(float t) => 1f - (1f - t) * (1f - t) * (1f - t);

    private static float EaseInOut(float t) => t * t * (3f - 2f * t);
}

internal static class MenuHoverGlide
{
    /// <summary>
    /// The table keys on the strip without keeping it alive, so each strip's glide is collected
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<ToolStrip, State> States = new();

    public static void Paint(ToolStripItemRenderEventArgs eventArgs, RectangleF rest, Color color, float radius, bool visible = true)
    {
        ArgumentNullException.ThrowIfNull(eventArgs);
        ToolStripItem item = eventArgs.Item;
        ToolStrip? strip = eventArgs.ToolStrip ?? item.Owner;
        if (strip is null)
        {
            // With no strip there is nothing to track, so a selected item just gets a plain fill.
            if (item.Selected && visible)
                Fill(eventArgs.Graphics, rest, color, radius);
            return;
        }

        HoverGlide glide = States.GetValue(strip, Create).Glide;
        if (item.Selected || item.Pressed)
        {
            // A selection not under the cursor, such as from the keyboard, uses the quick slide.
            bool jump = !item.Bounds.Contains(strip.PointToClient(Cursor.Position));
            glide.MoveTo(item, () =>
            {
                RectangleF area = rest;
                // rest is relative to the item and is shifted into strip coordinates. item.Bounds
                // is read at call time, so layout changes are followed.
                area.Offset(item.Bounds.Location);
                return area;
            }, jump);
        }
        else glide.Leave(item);

        // Even when not visible, the glide state above is still updated.
        if (visible)
            glide.Paint(eventArgs.Graphics, item.Bounds.Location, item.Size, color, radius);
    }

    private static State Create(ToolStrip strip)
    {
        State state = new(new HoverGlide(strip, area => UiMotion.Invalidate(strip, Rectangle.Ceiling(area))));
        if (strip is ToolStripDropDown drop)
            drop.Closed += (_, _) => state.Glide.Reset();
        return state;
    }

    private static void Fill(Graphics graphics, RectangleF bounds, Color color, float radius)
    {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using GraphicsPath path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, radius);
        using SolidBrush brush = new(color);
        graphics.FillPath(brush, path);
    }

    private sealed class State
    {
        public State(HoverGlide glide) => Glide = glide;

        public HoverGlide Glide { get; }
    }
}
