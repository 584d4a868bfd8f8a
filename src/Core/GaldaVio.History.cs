/*
 * Keeps a history of completed captures. Each recorded capture is copied into the history
 * directory under a unique name and described by an entry in a JSON index file, newest first. One
 * semaphore serializes the public operations on the index, and the private methods ending in
 * Unsafe expect the caller to hold it already. Recording and loading both run the retention
 * cleanup, which prunes entries by age, count and missing file and deletes the pruned files and
 * their thumbnails.
 */
using System.Text.Json;

namespace GaldaVio.Core;

internal sealed record CaptureHistoryItem(
    Guid Id,
    DateTime CapturedAtUtc,
    string StoredFileName,
    string DisplayName,
    int Width,
    int Height,
    ExportImageFormat Format,
    string SourceKind,
    string CaptureScaleLabel);

internal sealed class CaptureHistoryStore : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private readonly AppPaths _paths;
    /// <summary>
    /// One-slot semaphore guarding the index file. RecordAsync waits on it asynchronously, and
    /// Load, Delete and Clear block on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public CaptureHistoryStore(AppPaths paths)
    {
        _paths = paths;
    }

    public async Task<string?> RecordAsync(CaptureResult result, AppSettings settings, CancellationToken cancellation)
    {
        // Returns null without touching disk when history is off, the capture didn't complete, or
        // its artifact, frame or output file is missing.
        if (!settings.HistoryEnabled ||
            result.Kind != CaptureResultKind.Completed ||
            result.Artifact is not { } artifact ||
            result.Frame is not { } frame ||
            !File.Exists(artifact.FullPath))
        {
            return null;
        }

        await _gate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_paths.HistoryDirectory);
            var id = Guid.NewGuid();
            var extension = Path.GetExtension(artifact.FileName);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".png";
            }

            // The name is the UTC time to the millisecond, a hyphen, the id as 32 hex digits and
            // the lower-cased extension, so ".JPG" is stored as ".jpg".
            var storedName = $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{id:N}{extension.ToLowerInvariant()}";
            var destination = Path.Combine(_paths.HistoryDirectory, storedName);
            // The file is copied before the index is read or changed, so a failed or cancelled
            // copy throws and leaves the index as it was.
            await CopyFileAsync(artifact.FullPath, destination, cancellation).ConfigureAwait(false);

            var items = LoadIndexUnsafe();
            items.Insert(0, new CaptureHistoryItem(
                id,
                DateTime.UtcNow,
                storedName,
                artifact.FileName,
                artifact.Width,
                artifact.Height,
                artifact.Format,
                frame.SourceKind.ToString(),
                frame.CaptureScaleLabel));
            // Cleanup runs after the insert, so the new entry also counts toward the item limit.
            CleanupUnsafe(items, settings);
            SaveIndexUnsafe(items);
            return destination;
        }
        finally
        {
            _gate.Release();
        }
    }

    public IReadOnlyList<CaptureHistoryItem> Load(AppSettings settings)
    {
        _gate.Wait();
        try
        {
            Directory.CreateDirectory(_paths.HistoryDirectory);
            var items = LoadIndexUnsafe();
            var beforeCount = items.Count;
            CleanupUnsafe(items, settings);
            // The index is rewritten only when cleanup dropped something, so a plain load that
            // prunes nothing doesn't write.
            if (items.Count != beforeCount)
            {
                SaveIndexUnsafe(items);
            }
            return items.ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Only the file-name part of the stored name is used, so any directory part in it is ignored.
    /// </summary>
    public string ResolvePath(CaptureHistoryItem item) =>
        Path.Combine(_paths.HistoryDirectory, Path.GetFileName(item.StoredFileName));

    /// <summary>
    /// Thumbnails sit in a "Thumbnails" subfolder beside the image and take the full file name plus
    /// ".png", so "a.jpg" maps to "Thumbnails/a.jpg.png".
    /// </summary>
    public static string ThumbnailPath(string storedImagePath) =>
        Path.Combine(Path.GetDirectoryName(storedImagePath) ?? string.Empty, "Thumbnails", Path.GetFileName(storedImagePath) + ".png");

    public bool Delete(Guid id)
    {
        _gate.Wait();
        try
        {
            var items = LoadIndexUnsafe();
            var target = items.FirstOrDefault(candidate => candidate.Id == id);
            if (target is null)
            {
                return false;
            }

            items.Remove(target);
            // A delete that fails is ignored, and the entry is still removed from the index.
            TryDeleteOwnedFile(target.StoredFileName);
            SaveIndexUnsafe(items);
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Clear()
    {
        _gate.Wait();
        try
        {
            foreach (var item in LoadIndexUnsafe())
            {
                TryDeleteOwnedFile(item.StoredFileName);
            }
            SaveIndexUnsafe([]);
        }
        finally
        {
            _gate.Release();
        }
    }

    private List<CaptureHistoryItem> LoadIndexUnsafe()
    {
        try
        {
            if (!File.Exists(_paths.HistoryIndexFile))
            {
                return [];
            }
            var json = File.ReadAllText(_paths.HistoryIndexFile);
            // A missing, corrupt or unreadable index reads as empty. The next save then replaces
            // it with only the entries known from that point on.
            return JsonSerializer.Deserialize<List<CaptureHistoryItem>>(json, JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void SaveIndexUnsafe(IReadOnlyList<CaptureHistoryItem> items)
    {
        Directory.CreateDirectory(_paths.HistoryDirectory);
        // The index is written to a uniquely named partial file and then moved over the real
        // index, so readers see either the old file or the complete new one.
        var partial = _paths.HistoryIndexFile + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            var json = JsonSerializer.Serialize(items, JsonOptions);
            File.WriteAllText(partial, json);
            File.Move(partial, _paths.HistoryIndexFile, overwrite: true);
        }
        finally
        {
            // Removes the partial file left behind when writing or moving failed. Errors here are
            // swallowed so that the original exception still surfaces.
            try
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
            catch
            {
            }
        }
    }

    private void CleanupUnsafe(List<CaptureHistoryItem> items, AppSettings settings)
    {
        // Out-of-range settings are clamped: a retention of 0 days becomes 1, and a limit of 3
        // items becomes 10.
        var retentionDays = Math.Clamp(settings.HistoryRetentionDays, 1, 3650);
        var maximumItems = Math.Clamp(settings.HistoryMaximumItems, 10, 5000);
        var cutoff = DateTime.UtcNow.AddDays(-retentionDays);

        var retained = new List<CaptureHistoryItem>(Math.Min(items.Count, maximumItems));
        // Going newest first through the entries inside the retention window, the first
        // maximumItems whose file still exists are kept. The rest have their files deleted.
        foreach (var item in items.Where(item => item.CapturedAtUtc >= cutoff).OrderByDescending(item => item.CapturedAtUtc))
        {
            var path = ResolvePath(item);
            if (retained.Count < maximumItems && File.Exists(path))
            {
                retained.Add(item);
            }
            else
            {
                TryDeleteOwnedFile(item.StoredFileName);
            }
        }

        var keepIds = retained.Select(item => item.Id).ToHashSet();
        // Entries older than the cutoff never entered the loop above, so their files are deleted
        // here.
        foreach (var obsolete in items.Where(item => !keepIds.Contains(item.Id)).ToArray())
        {
            TryDeleteOwnedFile(obsolete.StoredFileName);
        }

        // The caller's list is replaced in place by the retained entries, now sorted newest first.
        items.Clear();
        items.AddRange(retained);
    }

    private void TryDeleteOwnedFile(string storedFileName)
    {
        try
        {
            var fileName = Path.GetFileName(storedFileName);
            // Only a bare file name is acted on; a stored name that has a directory part is left
            // alone.
            if (!string.Equals(fileName, storedFileName, StringComparison.Ordinal))
            {
                return;
            }
            var fullPath = Path.GetFullPath(Path.Combine(_paths.HistoryDirectory, fileName));
            var root = Path.GetFullPath(_paths.HistoryDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // A path that resolves outside the history root is skipped. The trailing separator
            // keeps a sibling folder whose name starts with the same text from matching.
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }

            var thumbnailPath = ThumbnailPath(fullPath);
            if (File.Exists(thumbnailPath))
            {
                File.Delete(thumbnailPath);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static async Task CopyFileAsync(string source, string destination, CancellationToken cancellation)
    {
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, useAsync: true);
        // CreateNew throws if the destination already exists, so an existing file is never
        // overwritten.
        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true);
        await input.CopyToAsync(output, cancellation).ConfigureAwait(false);
        // The flush completes before the method returns, so RecordAsync saves the index only after
        // the copy's buffered data has been written.
        await output.FlushAsync(cancellation).ConfigureAwait(false);
    }

    public void Dispose() => _gate.Dispose();
}
