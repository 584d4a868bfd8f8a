/*
 * Nudge folds each factor into a clamped log-space target and registers with the motion scheduler.
 * Each Tick then eases the current log value toward that target, applies its exponential and
 * reports done once it lands. Without motion or a window handle, the target is applied at once.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace GaldaVio.Windows;

// Drives a control's zoom factor toward a target in log-space so each wheel notch composes
// multiplicatively (accumulated target, not a position-per-frame race).
internal sealed class ZoomFollower(Control owner, Action<double> apply) : IMotionFrame
{
    private const double Response = 24.0; // larger settles faster

    private double _log;
    private double _target;
    private long _lastTick;

    public bool Running { get; private set; }

    public void Nudge(double current, double factor, double min, double max)
    {
        if (!double.IsFinite(factor) || factor <= 0 || current <= 0) return;
        // Seeding only when idle lets notches during a glide stack: from zoom 1, two ×1.25 notches
        // aim at 1.5625.
        if (!Running) _log = _target = Math.Log(current);
        _target = Math.Clamp(_target + Math.Log(factor), Math.Log(min), Math.Log(max));

        if (!UiMotion.MovementEnabled || !owner.IsHandleCreated)
        {
            Cancel();
            _log = _target;
            apply(Math.Exp(_log));
            return;
        }

        if (Running) return;
        Running = true;
        _lastTick = Stopwatch.GetTimestamp();
        MotionScheduler.Register(this);
    }

    public void Cancel()
    {
        if (!Running) return;
        Running = false;
        MotionScheduler.Unregister(this);
    }

    public bool Tick(long timestamp)
    {
        if (!Running || owner.IsDisposed) return Running = false;
        var elapsed = Math.Clamp((timestamp - _lastTick) / (double)Stopwatch.Frequency, 0, 0.05);
        _lastTick = timestamp;
        var delta = _target - _log;
        // A 16 ms frame closes about 32% of the gap; under 0.002 it snaps to the target, so the
        // loop ends.
        _log = Math.Abs(delta) < 0.002 ? _target : _log + delta * (1 - Math.Exp(-Response * elapsed));
        apply(Math.Exp(_log));
        if (_log != _target) return true;
        Running = false;
        return false;
    }
}
