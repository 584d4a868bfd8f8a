/*
 * Runs a staggered slide-up entrance over the children of a host panel. RiseIn picks the eligible
 * children, records their Top values, suspends host layout and drives one linear UiAnimation
 * across the whole staggered span. Each frame derives each child's own eased progress and moves it
 * down by the remaining offset. States maps each host to its active RevealState through a
 * ConditionalWeakTable, so a new reveal or Cancel stops the previous one; Finish restores the
 * recorded tops and resumes layout.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>Staggered entrance for a small group of children of a host panel. Each child starts a small
/// offset below its layout position and slides up into place with a short stagger, while the host's layout
/// is suspended so no child is re-laid out during the animation.</summary>
internal static class UiReveal
{
    private const int MaxItems = 24;
    private static readonly ConditionalWeakTable<Control, RevealState> States = [];

    public static void RiseIn(
        Control host,
        IReadOnlyList<Control> items,
        int offsetDip = 14,
        int durationMs = 220,
        int staggerMs = 45)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(items);
        // Any running reveal is stopped first, so its tops are restored before the new snapshot.
        Cancel(host);
        if (!UiMotion.Enabled || !UiMotion.MovementEnabled || host.IsDisposed || !host.IsHandleCreated)
            return;

        var members = new List<Control>(Math.Min(items.Count, MaxItems));
        foreach (var item in items)
        {
            // Hidden, docked and non-direct children are skipped; only the first 24 eligible ones
            // take part.
            if (item is null || !item.Visible || item.Dock != DockStyle.None || !ReferenceEquals(item.Parent, host))
                continue;
            members.Add(item);
            if (members.Count == MaxItems) break;
        }
        if (members.Count == 0) return;

        // DIPs to pixels: 14 DIP at 144 DPI gives 21 px.
        var offset = (int)MathF.Round(offsetDip * host.DeviceDpi / 96f);
        var state = new RevealState(host, [.. members], offset,
            Math.Max(1, durationMs), Math.Max(0, staggerMs));
        States.AddOrUpdate(host, state);
        state.Start();
    }

    public static void Cancel(Control host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (!States.TryGetValue(host, out var state)) return;
        States.Remove(host);
        state.Stop();
    }

    private sealed class RevealState
    {
        private readonly Control _host;
        private readonly Control[] _items;
        private readonly int[] _tops;
        private readonly int _offset;
        private readonly int _durationMs;
        private readonly int _staggerMs;
        private readonly float _totalMs;
        private UiAnimation? _animation;
        private bool _active;

        public RevealState(Control host, Control[] items, int offset, int durationMs, int staggerMs)
        {
            _host = host;
            _items = items;
            _offset = offset;
            _durationMs = durationMs;
            _staggerMs = staggerMs;
            // Last child's start plus one duration: 4 items give 220 + 45 × 3 = 355 ms.
            _totalMs = durationMs + staggerMs * (items.Length - 1);
            _tops = new int[items.Length];
            for (var index = 0; index < items.Length; index++) _tops[index] = items[index].Top;
        }

        public void Start()
        {
            _active = true;
            _host.Disposed += HostDisposed;
            _host.SuspendLayout(); // no per-frame re-layout of the host while children move
            // Finish is the completion callback, so it runs at once if the animation finishes
            // synchronously.
            _animation = UiAnimation.Run(_host, (int)_totalMs, MotionEasing.Linear, Frame, Finish);
        }

        public void Stop()
        {
            _animation?.Cancel();
            Finish();
        }

        private void Frame(float progress)
        {
            if (!_active) return;
            var elapsedMs = progress * _totalMs;
            for (var index = 0; index < _items.Length; index++)
            {
                // Child-local progress: at 150 ms of 355, item 2 has (150 - 90) / 220 ≈ 0.27.
                var local = Math.Clamp((elapsedMs - index * _staggerMs) / _durationMs, 0f, 1f);
                var remaining = 1 - UiMotion.Ease(MotionEasing.Calm, local);
                _items[index].Top = _tops[index] + (int)MathF.Round(_offset * remaining);
            }
        }

        private void Finish()
        {
            // _active makes a second Finish, from Stop or completion, a no-op.
            if (!_active) return;
            _active = false;
            _host.Disposed -= HostDisposed;
            // On a disposed host nothing is restored and layout is not resumed.
            if (_host.IsDisposed) return;
            for (var index = 0; index < _items.Length; index++)
                if (!_items[index].IsDisposed) _items[index].Top = _tops[index];
            _host.ResumeLayout(performLayout: false);
            // Only this reveal's own entry is removed, so a newer reveal on the same host is kept.
            if (States.TryGetValue(_host, out var state) && ReferenceEquals(state, this))
                States.Remove(_host);
        }

        private void HostDisposed(object? sender, EventArgs e)
        {
            // Stops without restoring positions, because the host is going away.
            _animation?.Cancel();
            _active = false;
        }
    }
}
