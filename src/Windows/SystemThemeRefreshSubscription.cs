using System;
using System.Threading;
using System.Windows.Forms;

using Microsoft.Win32;

namespace GaldaVio.Windows;

/// <summary>
/// Invalidates the cached <see cref="WindowsAppearanceCache"/> reads when the user's preferences
/// change and re-runs a host's appearance application on its own thread. Subscribes on
/// construction; dispose before the owning control is disposed (or rely on the owner's Disposed
/// hook registered at construction).
/// </summary>
internal sealed class SystemThemeRefreshSubscription : IDisposable
{
    private readonly Control _owner;
    private readonly Action _refresh;
    private volatile bool _disposed;
    /// <summary>
    /// 0 or 1; set to 1 while a refresh is running so concurrent preference events are ignored.
    /// </summary>
    private int _refreshPending;

    public SystemThemeRefreshSubscription(Control owner, Action refresh)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _refresh = refresh ?? throw new ArgumentNullException(nameof(refresh));
        SystemEvents.UserPreferenceChanged += SystemEventsUserPreferenceChanged;
        _owner.Disposed += OwnerDisposed;
    }

    private async void SystemEventsUserPreferenceChanged(object? sender, UserPreferenceChangedEventArgs eventArgs)
    {
        // Events arrive on a system thread, so the owner may have been disposed or never shown; no
        // refresh is attempted then.
        if (_disposed || _owner.IsDisposed || !_owner.IsHandleCreated)
        {
            return;
        }

        // Coalesce bursts of preference events into one cache invalidation and one UI re-apply.
        if (Interlocked.Exchange(ref _refreshPending, 1) != 0)
        {
            return;
        }

        try
        {
            await WindowsAppearanceCache.RefreshAsync().ConfigureAwait(false);
            // The owner may have closed during the awaited cache refresh, so its state is checked
            // again before marshalling.
            if (_disposed || _owner.IsDisposed || !_owner.IsHandleCreated)
            {
                return;
            }

            // BeginInvoke moves the refresh onto the owner's UI thread without blocking the system
            // event thread.
            _ = _owner.BeginInvoke(new Action(RefreshIfAlive));
        }
        catch (InvalidOperationException)
        {
            // Owner handle vanished between the IsHandleCreated check and BeginInvoke.
        }
        catch (Exception exception)
        {
            UiWorkJournal.Report("system-theme-refresh", exception);
        }
        finally
        {
            // Cleared only after the refresh is queued, so events arriving during the await are
            // absorbed rather than queued.
            Interlocked.Exchange(ref _refreshPending, 0);
        }
    }

    private void RefreshIfAlive()
    {
        // The queued callback can run after disposal, so it checks again on the UI thread.
        if (!_disposed && !_owner.IsDisposed)
        {
            _refresh();
        }
    }

    private void OwnerDisposed(object? sender, EventArgs eventArgs) => Dispose();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // SystemEvents is static and would hold this instance and its owner alive while
        // subscribed.
        SystemEvents.UserPreferenceChanged -= SystemEventsUserPreferenceChanged;
        _owner.Disposed -= OwnerDisposed;
    }
}
