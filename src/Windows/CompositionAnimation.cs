namespace GaldaVio.Windows;

// One running animation of one sprite property. Each motion frame writes the eased value through
// the sprite; a loop starts over from its first value (a pulse runs to the target and back), and
// only a finished, non-looping animation runs its completion. Cancel stops it where it is.
internal sealed class CompositionAnimation : IDisposable
{
    private readonly CompositionSprite _sprite;
    private readonly float[] _from;
    private readonly float[] _to;
    private readonly int _durationMs;
    private readonly MotionEasing _easing;
    private readonly bool _loop;
    private readonly bool _pulse;
    private readonly Action? _completed;
    private UiAnimation? _running;
    private bool _ended;

    public CompositionAnimation(CompositionSprite sprite, CompositionProperty property, float[] from, float[] to,
        int durationMs, MotionEasing easing, bool loop, bool pulse, Action? completed)
    {
        _sprite = sprite ?? throw new ArgumentNullException(nameof(sprite));
        Property = property;
        _from = (float[])from.Clone();
        _to = (float[])to.Clone();
        _durationMs = Math.Max(0, durationMs);
        _easing = easing;
        _loop = loop;
        _pulse = pulse;
        _completed = completed;
    }

    public CompositionProperty Property { get; }

    public void Start()
    {
        if (_ended) return;
        if (_durationMs <= 0)
        {
            // Nothing to animate: the end value applies at once and a loop does not start.
            Complete();
            return;
        }
        RunOnce();
    }

    private void RunOnce()
    {
        // The duration is already the adjusted one, so the frames run at real time.
        _running = UiAnimation.Run(null!, _durationMs, _easing, amount =>
        {
            if (_ended) return;
            float position = _pulse ? (amount < 0.5f ? amount * 2 : (1 - amount) * 2) : amount;
            _sprite.ApplyValues(Property, Interpolate(position));
        }, () =>
        {
            if (_ended) return;
            if (_loop && _sprite.IsAvailable && UiMotion.Enabled)
            {
                RunOnce();
                return;
            }
            End(runCompletion: true);
        });
    }

    private float[] Interpolate(float amount)
    {
        var values = new float[_to.Length];
        for (int index = 0; index < values.Length; index++)
        {
            float start = index < _from.Length ? _from[index] : _to[index];
            values[index] = UiMotion.Lerp(start, _to[index], amount);
        }
        return values;
    }

    /// <summary>Jumps to the end value (a pulse to where it started) and runs the completion.</summary>
    public void Complete()
    {
        if (_ended) return;
        _running?.Cancel();
        _sprite.ApplyValues(Property, _pulse ? (float[])_from.Clone() : (float[])_to.Clone());
        End(runCompletion: true);
    }

    public void Cancel()
    {
        if (_ended) return;
        _running?.Cancel();
        End(runCompletion: false);
    }

    private void End(bool runCompletion)
    {
        _ended = true;
        _running = null;
        _sprite.Forget(this);
        if (runCompletion) _completed?.Invoke();
    }

    public void Dispose() => Cancel();
}
