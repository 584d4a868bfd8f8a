namespace GaldaVio.Imaging;

/// <summary>
/// Writes or copies a file so that readers see either the old file or the complete new one: the
/// bytes go to a unique partial file beside the destination, are flushed to disk, and replace
/// the destination with a move. A failed or cancelled write leaves no partial file behind.
/// </summary>
internal static class AtomicFileWriter
{
    private const int BufferSize = 1 << 16;

    public static async Task WriteAsync(string path, ReadOnlyMemory<byte> bytes, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        await ReplaceAsync(path, async output => await output.WriteAsync(bytes, cancellation).ConfigureAwait(false), cancellation)
            .ConfigureAwait(false);
    }

    public static async Task CopyAsync(string sourcePath, string destinationPath, CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        await using var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        await ReplaceAsync(destinationPath, output => input.CopyToAsync(output, BufferSize, cancellation), cancellation)
            .ConfigureAwait(false);
    }

    private static async Task ReplaceAsync(string path, Func<FileStream, Task> write, CancellationToken cancellation)
    {
        path = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)
            ?? throw new InvalidOperationException("The destination has no parent directory."));
        var partialPath = path + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            await using (var output = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                await write(output).ConfigureAwait(false);
                await output.FlushAsync(cancellation).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
            }

            cancellation.ThrowIfCancellationRequested();
            File.Move(partialPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(partialPath))
            {
                try
                {
                    File.Delete(partialPath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
