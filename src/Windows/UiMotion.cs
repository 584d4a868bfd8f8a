/*
 * Central motion toolkit for the WinForms shell. UiMotion scales durations by the motion level and
 * slow-motion factors, shapes progress with easing curves and blends numbers and colors.
 * UiAnimation is a one-shot timed transition, and UiTween is a retargetable 0..1 value that eases
 * toward its target. Both register with MotionScheduler and are stepped through Tick with
 * Stopwatch timestamps; they return false once they no longer need frames. HoverHighlight pairs
 * two tweens so one row fades in while the previous row fades out. UiPaintCache holds capped
 * dictionaries of GDI objects that it creates, owns and disposes.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Global motion policy. Every continuous transition in the shell must consult this class so
/// reducing motion remains a true application-wide setting rather than a visual hint in one window.</summary>
internal static class UiMotion
{
    /// <summary>Slow-motion multiplier applied to time-based transitions while cinematic motion is on.</summary>
    public const int CinematicFactor = 4;
    /// <summary>
    /// Read once at type initialization; a missing or non-integer value gives 1, and parsed values
    /// are clamped to 1..20, so "50" becomes 20 and "0" becomes 1.
    /// </summary>
    private static readonly int EnvironmentSlowMotion = int.TryParse(Environment.GetEnvironmentVariable("GALDAVIO_MOTION_SLOW"), out var factor)
        ? Math.Clamp(factor, 1, 20)
        : 1;
    /// <summary>
    /// Per-thread nesting depth, so nested RenderWithoutMovement calls stack and other threads keep
    /// their own MovementEnabled.
    /// </summary>
    [ThreadStatic]
    private static int _rasterizingMovement;

    /// <summary>
    /// True for both Reduced and Full; only Off disables transitions.
    /// </summary>
    public static bool Enabled => MotionPolicy.Level != MotionLevel.Off;
    /// <summary>Small preview interactions remain active in Reduced mode; page sliding/bouncing does not.</summary>
    public static bool MovementEnabled => MotionPolicy.Level == MotionLevel.Full && _rasterizingMovement == 0;

    /// <summary>
    /// Forces MovementEnabled to false on the calling thread while render runs; the finally block
    /// restores the counter even if render throws.
    /// </summary>
    internal static void RenderWithoutMovement(Action render)
    {
        _rasterizingMovement++;
        try
        {
            render();
        }
        finally
        {
            _rasterizingMovement--;
        }
    }
    /// <summary>
    /// Both factors multiply: an environment factor of 2 with cinematic motion on gives 8.
    /// </summary>
    public static int SlowMotionFactor => EnvironmentSlowMotion * (MotionPolicy.Cinematic ? CinematicFactor : 1);

    /// <summary>
    /// Off returns 0 whatever the slow-motion factor; Reduced caps the base before scaling, so 300
    /// ms at factor 1 becomes 120 ms, while Full at factor 4 turns 300 ms into 1200 ms.
    /// </summary>
    public static int Duration(int milliseconds) => MotionPolicy.Level switch
    {
        MotionLevel.Off => 0,
        MotionLevel.Reduced => Math.Min(milliseconds, 120) * SlowMotionFactor,
        _ => milliseconds * SlowMotionFactor
    };

    /// <summary>
    /// Progress is clamped to 0..1 first. Standard and Emphasized are cubic-bezier curves from
    /// (0,0) to (1,1), Spring is a quartic ease-out, Calm is a cubic ease-out, and any other value,
    /// Linear included, passes through unchanged.
    /// </summary>
    public static float Ease(MotionEasing easing, float amount)
    {
        var x = Math.Clamp(amount, 0, 1);
        return easing switch
        {
            MotionEasing.Standard => CubicBezier(0.2f, 0, 0, 1, x),
            MotionEasing.Emphasized => CubicBezier(0.05f, 0.7f, 0.1f, 1, x),
            MotionEasing.Spring => 1 - MathF.Pow(1 - x, 4),
            MotionEasing.Calm => 1 - (1 - x) * (1 - x) * (1 - x),
            _ => x
        };
    }

    /// <summary>
    /// Not clamped, so amounts outside 0..1 extrapolate past the endpoints.
    /// </summary>
    public static float Lerp(float from, float to, float amount) => from + (to - from) * amount;

    /// <summary>Marks the whole client area of a WinForms control as changed.</summary>
    public static void Invalidate(Control control) => MotionInvalidation.Mark(control, control.ClientRectangle, invalidateChildren: false);

    /// <summary>Marks one changed rectangle of a WinForms control and optional its child-control overlay.</summary>
    public static void Invalidate(Control control, Rectangle rectangle, bool invalidateChildren = false)
        => MotionInvalidation.Mark(control, rectangle, invalidateChildren);

    /// <summary>True when the filled pill geometry changes inside a tile inflated by <paramref name="margin"/>.</summary>
    public static bool PillChanged(RectangleF tile, RectangleF before, RectangleF after, float margin)
    {
        // Inflates the by-value copy only; the caller's rectangle is unchanged.
        tile.Inflate(margin, margin);
        // Only the parts of each pill inside the inflated tile are compared, so movement wholly
        // outside it reports no change; two pills that both miss the tile intersect to Empty and
        // compare equal.
        return RectangleF.Intersect(tile, before) != RectangleF.Intersect(tile, after);
    }

    public static Color Blend(Color from, Color to, float amount)
    {
        var x = Math.Clamp(amount, 0, 1);
        // Rounds to the nearest integer; with the amount clamped, each channel stays between its
        // two endpoints, e.g. 0 to 255 at 0.5 gives 128.
        static int Channel(int a, int b, float value) => (int)MathF.Round(a + (b - a) * value);
        return Color.FromArgb(
            Channel(from.A, to.A, x),
            Channel(from.R, to.R, x),
            Channel(from.G, to.G, x),
            Channel(from.B, to.B, x));
    }

    /// <summary>Smooth step (slow-fast-slow). Use for panel expand/collapse and similar position/reveal animations.</summary>
    public static float SmoothStep(float amount)
    {
        var x = Math.Clamp(amount, 0, 1);
        // Gives 0.5 at 0.5 and 0.15625 at 0.25, with zero slope at both ends.
        return x * x * (3 - 2 * x);
    }

    /// <summary>
    /// Inverts x(u) by Newton's method: starts at u = x, takes up to 6 steps, stops once the error
    /// is under 0.0001 or the slope nearly vanishes so the division cannot blow up, keeps u inside
    /// 0..1, then returns y at that u.
    /// </summary>
    private static float CubicBezier(float x1, float y1, float x2, float y2, float x)
    {
        var u = x;
        for (var index = 0; index < 6; index++)
        {
            var error = Bezier(x1, x2, u) - x;
            var slope = BezierSlope(x1, x2, u);
            if (MathF.Abs(error) < 0.0001f || MathF.Abs(slope) < 0.00001f) break;
            u = Math.Clamp(u - error / slope, 0, 1);
        }
        return Bezier(y1, y2, u);
    }

    private static float Bezier(float p1, float p2, float u)
    {
        var inverse = 1 - u;
        // Cubic Bernstein form with fixed endpoints P0 = 0 and P3 = 1.
        return 3 * inverse * inverse * u * p1 + 3 * inverse * u * u * p2 + u * u * u;
    }

    private static float BezierSlope(float p1, float p2, float u)
    {
        var inverse = 1 - u;
        // Derivative of Bezier with respect to u, used as the Newton slope.
        return 3 * inverse * inverse * p1 + 6 * inverse * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }
}

internal sealed class UiAnimation : IMotionFrame
{
    private readonly Control _owner;
    private readonly Action<float> _frame;
    private readonly Action? _completed;
    private readonly MotionEasing _easing;
    /// <summary>
    /// Duration in Stopwatch ticks; 200 ms with a 10,000,000 Hz frequency is 2,000,000 ticks.
    /// </summary>
    private readonly double _durationTicks;
    private long _start;
    private bool _finished;

    private UiAnimation(Control owner, int durationMs, MotionEasing easing, Action<float> frame, Action? completed)
    {
        _owner = owner;
        _frame = frame;
        _completed = completed;
        _easing = easing;
        _durationTicks = durationMs * (double)Stopwatch.Frequency / 1000;
    }

    public bool IsRunning => !_finished;

    /// <summary>
    /// The duration passes through UiMotion.Duration, and Spring becomes Standard when movement is
    /// disabled. When the result is zero or the owner has no handle, frame(1) and completed both
    /// run before Run returns; otherwise frame(0) runs at once and ticking follows.
    /// </summary>
    public static UiAnimation Run(Control owner, int durationMs, MotionEasing easing, Action<float> frame, Action? completed = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var effectiveDuration = UiMotion.Duration(durationMs);
        var effectiveEasing = easing == MotionEasing.Spring && !UiMotion.MovementEnabled ? MotionEasing.Standard : easing;
        var animation = new UiAnimation(owner, effectiveDuration, effectiveEasing, frame, completed);
        if (effectiveDuration <= 0 || owner is not null && !owner.IsHandleCreated)
        {
            animation.Finish();
            return animation;
        }

        // The start stamp is taken before the first frame, so later ticks measure progress from
        // this point.
        animation._start = Stopwatch.GetTimestamp();
        frame(0);
        MotionScheduler.Register(animation);
        return animation;
    }

    /// <summary>
    /// Jumps to the end state: unregisters, then runs frame(1) and completed. Does nothing if
    /// already finished.
    /// </summary>
    public void Complete()
    {
        if (_finished) return;
        MotionScheduler.Unregister(this);
        Finish();
    }

    /// <summary>
    /// Stops without calling frame(1) or completed, leaving targets at the last eased frame.
    /// </summary>
    public void Cancel()
    {
        _finished = true;
        MotionScheduler.Unregister(this);
    }

    public bool Tick(long timestamp)
    {
        if (_finished) return false;
        // A disposed owner ends the animation quietly, with no final frame or completion.
        if (_owner is not null && _owner.IsDisposed)
        {
            _finished = true;
            return false;
        }
        // If motion is switched Off mid-flight, progress becomes 1 and the next tick finishes.
        var amount = UiMotion.Enabled
            ? (float)Math.Clamp((timestamp - _start) / _durationTicks, 0, 1)
            : 1;
        if (amount >= 1)
        {
            Finish();
            return false;
        }
        // Progress is below 1 here, so the final frame(1) only ever comes from Finish.
        _frame(UiMotion.Ease(_easing, amount));
        return true;
    }

    private void Finish()
    {
        _finished = true;
        // _finished is set first, so a reentrant Complete from a callback is a no-op.
        if (_owner?.IsDisposed == true) return;
        _frame(1);
        _completed?.Invoke();
    }
}

/// <summary>One retargetable normalized value. Small preview/layout motions use this value class; the
/// global scheduler owns actual stepping.</summary>
internal sealed class UiTween : IMotionFrame, IDisposable
{
    /// <summary>
    /// Gap to the target at or below which the value settles exactly on the target.
    /// </summary>
    private const float RestThreshold = 0.0025f;
    /// <summary>
    /// Multiplies response when movement is disabled, so Reduced mode converges faster.
    /// </summary>
    private const float ReducedResponseBoost = 1.8f;
    private readonly Control _owner;
    private readonly float _response;
    private float _value;
    private float _target;
    private long _lastTick;
    private bool _disposed;

    /// <summary>
    /// Response is at least 1. Subscribing to the owner's Disposed event disposes the tween
    /// together with its control.
    /// </summary>
    public UiTween(Control owner, float initialValue = 0, float response = 18)
    {
        _owner = owner;
        _value = Math.Clamp(initialValue, 0, 1);
        _target = _value;
        _response = Math.Max(1, response);
        _owner.Disposed += OwnerDisposed;
        GaldaVioToolTile.ObserveMotion(owner, this);
    }

    public float Value => _value;
    public float Target => _target;
    /// <summary>Optional rectangle to repaint on each step; the whole client area is repainted when absent.</summary>
    public Func<Rectangle>? Damage { get; init; }

    private void InvalidateOwner()
    {
        if (Damage is { } damage)
            UiMotion.Invalidate(_owner, damage());
        else
            UiMotion.Invalidate(_owner);
    }

    /// <summary>
    /// Snaps instead of animating when motion is off, the owner has no handle,
    /// GaldaVioToolTile.OwnsPixels is true for the owner, or the gap is already within
    /// RestThreshold.
    /// </summary>
    public void SetTarget(float target)
    {
        if (_disposed) return;
        _target = Math.Clamp(target, 0, 1);
        if (!UiMotion.Enabled || !_owner.IsHandleCreated || GaldaVioToolTile.OwnsPixels(_owner) || MathF.Abs(_target - _value) <= RestThreshold)
        {
            SnapToTarget();
            return;
        }
        // Timestamp baseline, so the first Tick advances by the real elapsed time.
        _lastTick = Stopwatch.GetTimestamp();
        MotionScheduler.Register(this);
        InvalidateOwner();
    }

    public void Snap(float value)
    {
        if (_disposed) return;
        _target = Math.Clamp(value, 0, 1);
        SnapToTarget();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        MotionScheduler.Unregister(this);
        _owner.Disposed -= OwnerDisposed;
    }

    public bool Tick(long timestamp)
    {
        if (_disposed || _owner.IsDisposed) return false;
        if (!UiMotion.Enabled)
        {
            SetSettled();
            return false;
        }
        // A zero _lastTick means no baseline yet, so that step advances by 0 seconds; elapsed time
        // is divided by the slow-motion factor.
        var seconds = _lastTick == 0 ? 0 : Math.Max(0, (timestamp - _lastTick) / (double)Stopwatch.Frequency);
        _lastTick = timestamp;
        seconds /= UiMotion.SlowMotionFactor;
        var response = UiMotion.MovementEnabled ? _response : _response * ReducedResponseBoost;
        // Frame-rate independent exponential approach: with response 18 and a 16 ms step, 1 -
        // e^-0.288 ≈ 0.25 of the remaining gap closes; at the Reduced response of 32.4 it is about
        // 0.40.
        var amount = 1 - MathF.Exp(-response * (float)seconds);
        _value += (_target - _value) * amount;
        if (MathF.Abs(_target - _value) <= RestThreshold)
        {
            SetSettled();
            return false;
        }
        InvalidateOwner();
        return true;
    }

    private void SnapToTarget()
    {
        MotionScheduler.Unregister(this);
        SetSettled();
    }

    /// <summary>
    /// Sets the value exactly on the target and clears the timestamp baseline; repaints unless the
    /// owner is disposed.
    /// </summary>
    private void SetSettled()
    {
        _lastTick = 0;
        _value = _target;
        if (!_owner.IsDisposed) InvalidateOwner();
    }

    private void OwnerDisposed(object? sender, EventArgs e) => Dispose();
}

/// <summary>Tracks the hovered list row and cross fades the highlight between the previous and the new row.
/// Retargeting starts immediately.</summary>
internal sealed class HoverHighlight : IDisposable
{
    private readonly Control _owner;
    private readonly Func<int, Rectangle>? _itemBounds;
    private readonly UiTween _in;
    private readonly UiTween _out;
    /// <summary>
    /// -1 means no row is highlighted.
    /// </summary>
    private int _inIndex = -1;
    private int _outIndex = -1;

    public HoverHighlight(Control owner, float response, Func<int, Rectangle>? itemBounds = null)
    {
        _owner = owner;
        _itemBounds = itemBounds;
        // Damage closures read the index fields at paint time, so repaints follow retargeting.
        _in = new UiTween(owner, response: response) { Damage = itemBounds is null ? null : () => Bounds(_inIndex) };
        _out = new UiTween(owner, response: response) { Damage = itemBounds is null ? null : () => Bounds(_outIndex) };
    }

    public int Index => _inIndex;
    /// <summary>
    /// The old row becomes the fading-out row, starting from its current level and heading to 0.
    /// The new row starts at the level it had if it was the row fading out, else at 0, then rises
    /// to 1. For example, returning to row 2 while it fades at 0.4 resumes from 0.4. Passing -1
    /// only fades the old row out.
    /// </summary>
    public void Set(int index)
    {
        if (index == _inIndex) return;
        var inheritedLevel = index >= 0 && index == _outIndex ? _out.Value : 0;
        var oldOut = _outIndex;
        if (_inIndex >= 0)
        {
            _outIndex = _inIndex;
            _out.Snap(_in.Value);
            _out.SetTarget(0);
        }
        else
        {
            _outIndex = -1;
            _out.Snap(0);
        }
        // A row that was fading out and is now neither tween's row is no longer painted, so its
        // area is repainted once to clear the leftover highlight.
        if (oldOut >= 0 && oldOut != _outIndex && oldOut != index) Repaint(oldOut);
        _inIndex = index;
        _in.Snap(inheritedLevel);
        if (index >= 0) _in.SetTarget(1);
    }

    /// <summary>Moves the highlight to a row without a fade. Only the previously highlighted rows are repainted.</summary>
    public void Jump(int index)
    {
        // Snap only repaints the new index's bounds, so the old rows are invalidated explicitly.
        if (_outIndex >= 0 && _outIndex != index) Repaint(_outIndex);
        if (_inIndex >= 0 && _inIndex != index) Repaint(_inIndex);
        _inIndex = index;
        _outIndex = -1;
        _out.Snap(0);
        _in.Snap(index >= 0 ? 1 : 0);
    }

    /// <summary>Current combined highlight level for rendering; the owning control supplies the fill color.</summary>
    public float Level(int index)
    {
        // Combined as the maximum of the in and out levels; negative indexes are never lit.
        if (index < 0) return 0;
        var inLevel = index == _inIndex ? _in.Value : 0;
        var outLevel = index == _outIndex ? _out.Value : 0;
        return Math.Max(inLevel, outLevel);
    }

    public void Dispose()
    {
        _in.Dispose();
        _out.Dispose();
    }

    /// <summary>
    /// Empty when there is no row or no bounds callback.
    /// </summary>
    private Rectangle Bounds(int index) => index < 0 || _itemBounds is null ? Rectangle.Empty : _itemBounds(index);

    private void Repaint(int index)
    {
        // Without a bounds callback the whole client area is repainted.
        if (_itemBounds is null) UiMotion.Invalidate(_owner);
        else UiMotion.Invalidate(_owner, Bounds(index));
    }
}

/// <summary>Per-control GDI resources only. Image sources and native windows remain with their normal owners.</summary>
internal sealed class UiPaintCache : IDisposable
{
    /// <summary>
    /// Keyed by the ARGB value, so equal colors share a brush.
    /// </summary>
    private readonly Dictionary<int, SolidBrush> _brushes = [];
    private readonly Dictionary<(int Color, float Width), Pen> _pens = [];
    private readonly Dictionary<(float Size, UiFontWeight Weight), Font> _fonts = [];
    private readonly Dictionary<(SizeF Size, float Radius), GraphicsPath> _paths = [];
    private readonly Dictionary<(RectangleF Bounds, float Radius), GraphicsPath> _positionedPaths = [];
    private Font? _fontSource;

    /// <summary>
    /// At 64 brushes all cached brushes are disposed and cleared before adding, so a brush is only
    /// valid for the current painting and must not be kept.
    /// </summary>
    public SolidBrush Brush(Color color)
    {
        var key = color.ToArgb();
        if (!_brushes.TryGetValue(key, out var brush))
        {
            if (_brushes.Count >= 64) ClearBrushes();
            brush = new SolidBrush(color);
            _brushes.Add(key, brush);
        }
        return brush;
    }

    public Pen Pen(Color color, float width = 1)
    {
        var key = (color.ToArgb(), width);
        if (!_pens.TryGetValue(key, out var pen))
        {
            // Same cap-and-clear rule as brushes, keyed on color and width.
            if (_pens.Count >= 64) ClearPens();
            pen = new Pen(color, width);
            _pens.Add(key, pen);
        }
        return pen;
    }

    /// <summary>
    /// The source font serves only as a cache key: a different reference disposes every cached
    /// font, and new fonts come from AppTypography.Create using size and weight only. This cache
    /// has no size cap.
    /// </summary>
    public Font Font(Font source, float size, UiFontWeight weight = UiFontWeight.Regular)
    {
        if (!ReferenceEquals(source, _fontSource))
        {
            foreach (var stale in _fonts.Values) stale.Dispose();
            _fonts.Clear();
            _fontSource = source;
        }
        var key = (size, weight);
        if (!_fonts.TryGetValue(key, out var font))
        {
            font = AppTypography.Create(size, weight);
            _fonts.Add(key, font);
        }
        return font;
    }

    /// <summary>Owned paths for tile/glyph geometry. The caller borrows the value and must not dispose it.
    /// Clearing the small keyed cache is safe because all consumers use the path synchronously while painting.</summary>
    public GraphicsPath RoundedPath(SizeF size, float radius)
    {
        // Paths here sit at the origin, so one path serves every tile of the same size and radius.
        var key = (size, radius);
        if (!_paths.TryGetValue(key, out var path))
        {
            if (_paths.Count >= 32)
            {
                foreach (var stale in _paths.Values) stale.Dispose();
                _paths.Clear();
            }
            path = GaldaVioSurfacePanel.CreateRoundedPath(new RectangleF(PointF.Empty, size), radius);
            _paths.Add(key, path);
        }
        return path;
    }

    /// <summary>
    /// Keyed on the full bounds, location included; the same 32-entry cap applies.
    /// </summary>
    public GraphicsPath RoundedPath(RectangleF bounds, float radius)
    {
        var key = (bounds, radius);
        if (_positionedPaths.TryGetValue(key, out var path)) return path;
        if (_positionedPaths.Count >= 32)
        {
            foreach (var stale in _positionedPaths.Values) stale.Dispose();
            _positionedPaths.Clear();
        }
        path = GaldaVioSurfacePanel.CreateRoundedPath(bounds, radius);
        _positionedPaths.Add(key, path);
        return path;
    }

    private void ClearBrushes()
    {
        foreach (var brush in _brushes.Values) brush.Dispose();
        _brushes.Clear();
    }

    private void ClearPens()
    {
        foreach (var pen in _pens.Values) pen.Dispose();
        _pens.Clear();
    }

    /// <summary>
    /// Disposes every GDI object the cache still holds.
    /// </summary>
    public void Dispose()
    {
        ClearBrushes();
        ClearPens();
        foreach (var font in _fonts.Values) font.Dispose();
        _fonts.Clear();
        foreach (var path in _paths.Values) path.Dispose();
        _paths.Clear();
        foreach (var path in _positionedPaths.Values) path.Dispose();
        _positionedPaths.Clear();
    }
}
