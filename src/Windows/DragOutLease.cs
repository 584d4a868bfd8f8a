using System.Globalization;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

/// <summary>
/// A PNG of a rendered capture written for a drag out of a quick-access card, in a folder of its
/// own under the drag temp directory so the drop target sees a readable file name. The drop target
/// may still be reading the file when the drag ends, so the folder is deleted a minute after
/// <see cref="ScheduleCleanup"/>, not at once.
/// </summary>
internal sealed class DragOutLease
{
    private static readonly TimeSpan CleanupDelay = TimeSpan.FromMinutes(1);
    private readonly string _folder;
    private int _cleanupScheduled;

    private DragOutLease(string folder, string path)
    {
        _folder = folder;
        Path = path;
    }

    public string Path { get; }

    public static DragOutLease Create(RenderedFrame rendered)
    {
        ArgumentNullException.ThrowIfNull(rendered);
        string folder = System.IO.Path.Combine(new AppPaths().DragTempDirectory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string name = "GaldaVio capture " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture) + ".png";
        string path = System.IO.Path.Combine(folder, name);
        try
        {
            File.WriteAllBytes(path, PngEncoder.Encode(rendered));
        }
        catch
        {
            TryDelete(folder);
            throw;
        }
        return new DragOutLease(folder, path);
    }

    /// <summary>Deletes the file's folder after the delay; a second call does nothing.</summary>
    public void ScheduleCleanup()
    {
        if (Interlocked.Exchange(ref _cleanupScheduled, 1) != 0) return;
        _ = Task.Delay(CleanupDelay).ContinueWith(_ => TryDelete(_folder), TaskScheduler.Default);
    }

    private static void TryDelete(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A target still holding the file keeps it; the folder is left for the next start.
            UiWorkJournal.Report("drag-out-cleanup", exception);
        }
    }
}
