using System.Runtime.InteropServices;
using static GaldaVio.Windows.WasapiNative;

namespace GaldaVio.Windows;

/// <summary>
/// Tells the recording start bar when audio endpoints come, go or change default, so its device
/// lists stay current. The callback runs on a Core Audio thread.
/// </summary>
internal sealed class WasapiDeviceWatcher : IMMNotificationClient, IDisposable
{
    private readonly Action _changed;
    private IMMDeviceEnumerator? _enumerator;

    private WasapiDeviceWatcher(Action changed)
    {
        _changed = changed;
    }

    /// <summary>Null when Windows refuses the registration; the lists then refresh only on open.</summary>
    public static WasapiDeviceWatcher? TryStart(Action changed)
    {
        ArgumentNullException.ThrowIfNull(changed);
        var watcher = new WasapiDeviceWatcher(changed);
        try
        {
            watcher._enumerator = CreateEnumerator();
            if (watcher._enumerator.RegisterEndpointNotificationCallback(watcher) < 0)
            {
                watcher.Dispose();
                return null;
            }

            return watcher;
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException or TypeLoadException)
        {
            watcher.Dispose();
            return null;
        }
    }

    int IMMNotificationClient.OnDeviceStateChanged(string deviceId, int newState) => Notify();

    int IMMNotificationClient.OnDeviceAdded(string deviceId) => Notify();

    int IMMNotificationClient.OnDeviceRemoved(string deviceId) => Notify();

    int IMMNotificationClient.OnDefaultDeviceChanged(int dataFlow, int role, string? defaultDeviceId) =>
        role == RoleConsole ? Notify() : 0;

    // Property changes (names, icons, volume) happen constantly and never change the lists.
    int IMMNotificationClient.OnPropertyValueChanged(string deviceId, PropertyKey key) => 0;

    private int Notify()
    {
        if (_enumerator is not null) _changed();
        return 0;
    }

    public void Dispose()
    {
        var enumerator = Interlocked.Exchange(ref _enumerator, null);
        if (enumerator is null) return;
        enumerator.UnregisterEndpointNotificationCallback(this);
        Marshal.ReleaseComObject(enumerator);
    }
}
