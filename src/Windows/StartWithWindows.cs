/*
 * Turns starting at Windows sign-in on or off and detects a launch made that way. Packaged
 * installs use the startup task with id TaskId. Unpackaged installs write a per-user Run registry
 * value that launches the executable in Velopack's release folder with BackgroundArgument.
 * ConsumeLaunchMode removes that flag from the arguments and records in LaunchedInBackground
 * whether the flag was present or the packaged startup task activated the app.
 */
using System.Runtime.InteropServices;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class StartWithWindows
{
    public const string TaskId = "GaldaVioProStartup";
    public const string BackgroundArgument = "--background";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "GaldaVio Pro";

    public static bool LaunchedInBackground { get; private set; }

    /// <summary>
    /// Matching ignores case: ["--Background", "file"] returns ["file"] and sets the flag. A
    /// packaged launch with no arguments counts only when its activation kind is StartupTask.
    /// </summary>
    public static string[] ConsumeLaunchMode(string[] args)
    {
        var foreground = args
            .Where(arg => !string.Equals(arg, BackgroundArgument, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        if (foreground.Length != args.Length ||
            (args.Length == 0 && PackagedApp.IsPackaged && ActivatedByStartupTask()))
            LaunchedInBackground = true;

        return foreground;
    }

    public static void Apply(bool enabled)
    {
        if (!PackagedApp.IsPackaged)
        {
            ApplyRunKey(enabled);
            return;
        }

        // Task.Run keeps the blocking wait from resuming on the caller's synchronization context.
        var task = Task.Run(async () => await global::Windows.ApplicationModel.StartupTask.GetAsync(TaskId)).GetAwaiter().GetResult();
        if (enabled)
        {
            // Only plain Disabled is asked to enable; DisabledByUser and DisabledByPolicy are left
            // unchanged.
            if (task.State == global::Windows.ApplicationModel.StartupTaskState.Disabled)
            {
                Task.Run(async () => await task.RequestEnableAsync()).GetAwaiter().GetResult();
            }
        }
        else if (task.State == global::Windows.ApplicationModel.StartupTaskState.Enabled)
        {
            task.Disable();
        }
    }

    /// <summary>
    /// The packaged startup task's state: whether it runs at sign-in, and whether the user or
    /// policy turned it off in Windows, where the app may not turn it back on.
    /// </summary>
    public static (bool Enabled, bool Blocked) PackagedStatus()
    {
        var task = Task.Run(async () => await global::Windows.ApplicationModel.StartupTask.GetAsync(TaskId)).GetAwaiter().GetResult();
        return task.State switch
        {
            global::Windows.ApplicationModel.StartupTaskState.Enabled or
                global::Windows.ApplicationModel.StartupTaskState.EnabledByPolicy => (true, false),
            global::Windows.ApplicationModel.StartupTaskState.DisabledByUser or
                global::Windows.ApplicationModel.StartupTaskState.DisabledByPolicy => (false, true),
            _ => (false, false)
        };
    }

    // Registry Run values do not expire. Refresh only an exact enabled value so
    // startup still follows the Velopack-owned release folder after an update.
    public static void SyncAtStartup(bool enabled)
    {
        if (!PackagedApp.IsPackaged)
            ApplyRunKey(enabled);
    }

    private static void ApplyRunKey(bool enabled)
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (key is null)
            return;

        // Disabling deletes the value only if it exists; the Run key itself stays.
        if (!enabled)
        {
            if (key.GetValue(RunValueName) is not null)
                key.DeleteValue(RunValueName, false);
            return;
        }

        var velopackLauncher = VelopackLauncherPath();
        // When no installed launcher is found, enabling leaves any existing value as it is.
        if (velopackLauncher is null)
            return;

        var command = "\"" + velopackLauncher + "\" " + BackgroundArgument;
        // Writes only when the stored string differs, for example after the release folder moved.
        if (!string.Equals(key.GetValue(RunValueName) as string, command, StringComparison.Ordinal))
            key.SetValue(RunValueName, command, Microsoft.Win32.RegistryValueKind.String);
    }

    private static string? VelopackLauncherPath()
    {
        try
        {
            if (!Velopack.Locators.VelopackLocator.IsCurrentSet)
                return null;

            var locator = Velopack.Locators.VelopackLocator.Current;
            if (locator.IsPortable)
                return null;

            var processPath = Environment.ProcessPath;
            var releaseDirectory = locator.AppContentDir;
            if (string.IsNullOrWhiteSpace(processPath) ||
                string.IsNullOrWhiteSpace(releaseDirectory))
                return null;

            // Keeps the running executable's file name but places it under AppContentDir, and
            // returns the path only if that file exists.
            var velopackLauncher = Path.Combine(releaseDirectory, Path.GetFileName(processPath));
            return File.Exists(velopackLauncher) ? velopackLauncher : null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or ArgumentException)
        {
            // These failures count as no launcher, so enabling is skipped instead of throwing.
            return null;
        }
    }

    private static bool ActivatedByStartupTask()
    {
        try
        {
            // A null result or one of the caught exceptions counts as not started by the startup
            // task.
            var activation = global::Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();
            return activation?.Kind ==
                global::Windows.ApplicationModel.Activation.ActivationKind.StartupTask;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or ArgumentException)
        {
            return false;
        }
    }
}
