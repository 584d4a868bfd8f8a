using System.Diagnostics;

namespace GaldaVio.Windows;

/// <summary>
/// Steps every running <see cref="IMotionFrame"/> of a UI thread from one timer at about 60 frames
/// a second. A frame stays registered until its Tick returns false or it is unregistered; the timer
/// stops while nothing is registered.
/// </summary>
internal static class MotionScheduler
{
    private const int FrameIntervalMilliseconds = 16;

    [ThreadStatic]
    private static ThreadScheduler? _current;

    public static void Register(IMotionFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        (_current ??= new ThreadScheduler()).Add(frame);
    }

    public static void Unregister(IMotionFrame frame)
    {
        // A frame registered on another UI thread ends there on its next tick, because its Tick
        // returns false once it is finished or disposed.
        _current?.Remove(frame);
    }

    private sealed class ThreadScheduler
    {
        private readonly List<IMotionFrame> _frames = [];
        private readonly HashSet<IMotionFrame> _registered = [];
        private readonly System.Windows.Forms.Timer _timer = new() { Interval = FrameIntervalMilliseconds };
        private bool _ticking;

        public ThreadScheduler() => _timer.Tick += (_, _) => TickAll();

        public void Add(IMotionFrame frame)
        {
            if (!_registered.Add(frame)) return;
            _frames.Add(frame);
            if (!_timer.Enabled) _timer.Start();
        }

        public void Remove(IMotionFrame frame)
        {
            if (!_registered.Remove(frame)) return;
            if (!_ticking) _frames.Remove(frame);
        }

        private void TickAll()
        {
            long timestamp = Stopwatch.GetTimestamp();
            _ticking = true;
            try
            {
                // Iterating a copy lets a frame register or unregister others while it ticks.
                foreach (IMotionFrame frame in _frames.ToArray())
                {
                    if (!_registered.Contains(frame)) continue;
                    bool running;
                    try
                    {
                        running = frame.Tick(timestamp);
                    }
                    catch (ObjectDisposedException)
                    {
                        running = false;
                    }
                    if (!running) _registered.Remove(frame);
                }
            }
            finally
            {
                _ticking = false;
                _frames.RemoveAll(frame => !_registered.Contains(frame));
                if (_frames.Count == 0) _timer.Stop();
            }
        }
    }
}
