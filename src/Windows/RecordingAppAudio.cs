using System.Diagnostics;
using System.Runtime.InteropServices;
using static GaldaVio.Windows.WasapiNative;

namespace GaldaVio.Windows;

/// <summary>
/// The apps whose sound can be recorded on its own: running programs with a window, named by
/// their file description, with their icon and whether they are playing sound now. Apps are
/// keyed by executable name, so a choice survives the app restarting.
/// </summary>
internal static class RecordingAppAudio
{
    /// <summary>
    /// Active in the Core Audio AudioSessionState enumeration. Inactive and expired sessions do not
    /// count as playing.
    /// </summary>
    private const int AudioSessionStateActive = 1;

    public static bool IsSupported => WasapiProcessLoopback.IsSupported;

    /// <summary>Windowed apps other than this one, playing ones first, then by name.</summary>
    public static IReadOnlyList<RecordingAudioApp> ListApps(int iconSize)
    {
        // Read once before the loop, so every process is checked against the same snapshot.
        var playing = PlayingProcessIds();
        var self = Environment.ProcessId;
        // Keys ignore case, so the same executable name in different casing gives one entry.
        var apps = new Dictionary<string, RecordingAudioApp>(StringComparer.OrdinalIgnoreCase);
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // This process and processes without a main window are never listed.
                    if (process.Id == self || process.MainWindowHandle == IntPtr.Zero) continue;
                    var path = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(path)) continue;
                    var executable = Path.GetFileName(path);
                    var isPlaying = playing.Contains(process.Id);
                    // Several processes of one executable collapse into one entry, marked playing
                    // if any of them is. Name and icon come from the first one seen.
                    if (apps.TryGetValue(executable, out var known))
                    {
                        if (isPlaying && !known.Playing) apps[executable] = known with { Playing = true };
                        continue;
                    }

                    apps[executable] = new RecordingAudioApp(executable, NameOf(path, executable), IconOf(path, iconSize), isPlaying);
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException or UnauthorizedAccessException)
                {
                    // Elevated or exiting processes cannot be read; they are left out.
                }
            }
        }

        return apps.Values
            .OrderByDescending(app => app.Playing)
            .ThenBy(app => app.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    /// <summary>The file description of a running copy, else the executable without ".exe".</summary>
    public static string DisplayNameFor(string executable)
    {
        ArgumentNullException.ThrowIfNull(executable);
        var stem = Path.GetFileNameWithoutExtension(executable);
        foreach (var process in Process.GetProcessesByName(stem))
        {
            using (process)
            {
                try
                {
                    // The first copy whose module path can be read names the app. Unreadable
                    // copies are skipped.
                    if (process.MainModule?.FileName is { } path) return NameOf(path, executable);
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                }
            }
        }

        // When no readable copy is running, "app.exe" gives "app".
        return stem;
    }

    /// <summary>A running process of the app, preferring one with a window (the tree root).</summary>
    public static bool TryFindProcess(string executable, out int processId)
    {
        ArgumentNullException.ThrowIfNull(executable);
        processId = 0;
        var fallback = 0;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            using (process)
            {
                try
                {
                    if (process.HasExited) continue;
                    if (process.MainWindowHandle != IntPtr.Zero)
                    {
                        processId = process.Id;
                        return true;
                    }

                    // Only the first windowless process is kept, and it is used only when no copy
                    // has a window.
                    if (fallback == 0) fallback = process.Id;
                }
                catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                }
            }
        }

        processId = fallback;
        // A process id of 0 stands for none found, so the result is false.
        return fallback != 0;
    }

    private static string NameOf(string path, string executable)
    {
        var description = FileVersionInfo.GetVersionInfo(path).FileDescription;
        return string.IsNullOrWhiteSpace(description) ? Path.GetFileNameWithoutExtension(executable) : description.Trim();
    }

    /// <summary>
    /// Returns a square bitmap of at least 8 pixels that the caller owns. The bitmap stays blank
    /// when the file has no associated icon.
    /// </summary>
    private static Bitmap IconOf(string path, int size)
    {
        size = Math.Max(8, size);
        var bitmap = new Bitmap(size, size);
        using var icon = Icon.ExtractAssociatedIcon(path);
        if (icon is not null)
        {
            using var graphics = Graphics.FromImage(bitmap);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            using var large = icon.ToBitmap();
            graphics.DrawImage(large, new Rectangle(0, 0, size, size));
        }

        return bitmap;
    }

    /// <summary>Processes with an active audio session on the default render endpoint.</summary>
    private static HashSet<int> PlayingProcessIds()
    {
        var result = new HashSet<int>();
        IMMDeviceEnumerator? enumerator = null;
        IMMDevice? device = null;
        try
        {
            enumerator = CreateEnumerator();
            // A negative HRESULT is a failure. The set is then returned empty, so no app is marked
            // playing.
            if (enumerator.GetDefaultAudioEndpoint(DataFlowRender, RoleConsole, out device) < 0) return result;
            var iid = AudioSessionManager2Iid;
            if (device.Activate(ref iid, ClsctxAll, IntPtr.Zero, out var instance) < 0) return result;
            var manager = (IAudioSessionManager2)instance;
            if (manager.GetSessionEnumerator(out var sessions) < 0) return result;
            sessions.GetCount(out var count);
            for (var index = 0; index < count; index++)
            {
                if (sessions.GetSession(index, out var session) < 0) continue;
                // Only active sessions that belong to a nonzero process id count.
                if (session.GetState(out var state) >= 0 && state == AudioSessionStateActive &&
                    session.GetProcessId(out var processId) >= 0 && processId != 0)
                {
                    result.Add((int)processId);
                }

                // Each session is released once it has been read, so COM references do not pile up
                // over the loop.
                Marshal.ReleaseComObject(session);
            }

            Marshal.ReleaseComObject(sessions);
            Marshal.ReleaseComObject(manager);
        }
        catch (Exception exception) when (exception is COMException or InvalidCastException)
        {
        }
        finally
        {
            // The device and enumerator are released on every path, including failures.
            if (device is not null) Marshal.ReleaseComObject(device);
            if (enumerator is not null) Marshal.ReleaseComObject(enumerator);
        }

        return result;
    }
}
