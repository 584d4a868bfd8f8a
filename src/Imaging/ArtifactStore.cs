using System.Globalization;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Writes a capture's encoded image to disk: saved captures go to the output folder under the
/// file name template, transient ones (clipboard, pin, quick access) to the app's quick access
/// folder. A file is written under a temporary name and moved into place, so a reader never sees
/// a partial image, and an existing file is never overwritten.
/// </summary>
internal sealed class ArtifactStore
{
    private readonly AppPaths _paths;

    public ArtifactStore(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
    }

    public Task<ArtifactFile> SaveAsync(EncodedImage encoded, RenderedFrame rendered, CancellationToken cancellation) =>
        WriteAsync(_paths.OutputDirectory, encoded, rendered, cancellation);

    public Task<ArtifactFile> SaveTransientAsync(EncodedImage encoded, RenderedFrame rendered, CancellationToken cancellation) =>
        WriteAsync(_paths.QuickAccessDirectory, encoded, rendered, cancellation);

    private static async Task<ArtifactFile> WriteAsync(
        string directory, EncodedImage encoded, RenderedFrame rendered, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        ArgumentNullException.ThrowIfNull(rendered);
        cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(directory);

        var name = Path.GetFileName(FileNameTemplateFormatter.CreateSuggestedFileName(rendered.Source, rendered.Recipe, DateTime.Now, directory));
        if (!name.EndsWith(encoded.Extension, StringComparison.OrdinalIgnoreCase))
        {
            name += encoded.Extension;
        }

        var temporary = Path.Combine(directory, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await File.WriteAllBytesAsync(temporary, encoded.Bytes, cancellation).ConfigureAwait(false);
            var fullPath = MoveToFreeName(temporary, directory, name);
            var source = rendered.Source;
            var captureScale = double.TryParse(source.CaptureScaleMetadata, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : source.Source.CaptureScale;
            return new ArtifactFile(
                Path.GetFileName(fullPath),
                fullPath,
                rendered.Width,
                rendered.Height,
                source.Width,
                source.Height,
                captureScale,
                source.CaptureScaleMetadata,
                encoded.Format,
                rendered.Recipe.Scale,
                rendered.FringeCleanupApplied);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>Moves the file to the name, or to "name (2)", "name (3)", ... when it is taken.</summary>
    private static string MoveToFreeName(string temporary, string directory, string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        var extension = Path.GetExtension(name);
        for (var attempt = 1; ; attempt++)
        {
            var candidate = Path.Combine(directory, attempt == 1 ? name : $"{stem} ({attempt}){extension}");
            try
            {
                File.Move(temporary, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
                // Taken, possibly by a concurrent save; the next number is tried.
            }
        }
    }
}
