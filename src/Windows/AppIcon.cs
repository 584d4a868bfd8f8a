using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GaldaVio.Windows;

// One process-lifetime owner for GaldaVio.exe's shell icon. Extracting it returns a fresh owning
// GDI handle, so every decorative caller must clone.
internal static class AppIcon
{
    /// <summary>
    /// ExecutionAndPublication ensures only one extraction and one shared handle across threads.
    /// </summary>
    private static readonly Lazy<Icon> CurrentIcon = new(LoadCurrent, LazyThreadSafetyMode.ExecutionAndPublication);
    public static Icon Current => CurrentIcon.Value;

    /// <summary>
    /// Callers that may dispose their icon get a clone so the shared one stays alive.
    /// </summary>
    public static Icon CreateCopy() => (Icon)Current.Clone();

    private static Icon LoadCurrent()
    {
        try
        {
            var executablePath = Application.ExecutablePath;
            // Extraction returning null falls back to the stock application icon.
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
                return Icon.ExtractAssociatedIcon(executablePath) ?? SystemIcons.Application;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // A stripped host cannot provide GaldaVio's extracted shell icon; the app still owns a
            // valid stock fallback for every decorative caller.
        }

        // Also reached when the path is blank or missing.
        return SystemIcons.Application;
    }
}
