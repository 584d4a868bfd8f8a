/*
 * Stores an editable project as one ZIP archive and reads it back. Saving normalizes the document
 * and encodes the original, or reuses PNG bytes the caller already has. It gathers each image
 * layer's PNG and the background picture under names built here, and puts a JSON manifest first.
 * It then builds the whole archive in memory and hands it to AtomicFileWriter. Loading rejects
 * archives whose entry count or total declared size is too large, reads and version-checks the
 * manifest, then fetches the original, each layer by the name its id gives, and the background
 * only when the manifest names the fixed entry. ReadEntryAsync applies the per-entry size bound on
 * every read.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// Reads and writes editable screenshot projects (.galdavio): a ZIP holding the manifest
/// (crop, annotations, canvas style), the uncropped original as PNG, each image layer's PNG and
/// the canvas background picture. Entry names are fixed or derived from annotation ids, never
/// taken from the file, and the archive is bounded before anything is decoded.
/// </summary>
internal static class EditableProjectStore
{
    public const string Extension = ".galdavio";
    private const int SchemaVersion = 1;
    private const string ManifestEntryName = "project.json";
    private const string OriginalEntryName = "original.png";
    private const string BackgroundImageEntryName = "assets/background.png";
    private const int MaximumEntries = 4_096;
    /// <summary>
    /// 256 &lt;&lt; 20 is 268,435,456 bytes, the most a single entry may declare.
    /// </summary>
    private const long MaximumEntryBytes = 256L << 20;
    /// <summary>
    /// 1 &lt;&lt; 30 is 1,073,741,824 bytes, the most all entries together may declare.
    /// </summary>
    private const long MaximumExpandedBytes = 1L << 30;

    /// <summary>
    /// Enums are written as their names, and property names match regardless of case when read, so
    /// the manifest keeps its shape through a round trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string GetBackgroundImageEntryName() => BackgroundImageEntryName;

    /// <summary>
    /// The "N" format writes the id as 32 hex digits with no hyphens, so each layer id maps to
    /// exactly one entry name.
    /// </summary>
    public static string GetImageEntryName(Guid id) => $"assets/image-{id:N}.png";

    public static Task SaveAsync(EditableProjectDocument document, string path, CancellationToken cancellation) =>
        SaveAsync(document, path, encodedOriginal: null, cancellation);

    /// <summary>
    /// Writes the project atomically. encodedOriginal, when given, is the original already encoded
    /// as PNG (an autosave reuses it instead of encoding the frame again).
    /// </summary>
    public static async Task SaveAsync(
        EditableProjectDocument document,
        string path,
        byte[]? encodedOriginal,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellation.ThrowIfCancellationRequested();
        // Every later step reads from the normalized copy, so the saved file holds the same values
        // a load, which normalizes again, would produce.
        var normalized = document.Normalize();
        var style = normalized.CanvasStyle ?? CanvasVisualStyle.Default;
        var entries = new List<(string Name, byte[] Bytes)>
        {
            (OriginalEntryName, encodedOriginal is { Length: > 0 } ? encodedOriginal : PngEncoder.Encode(normalized.Original))
        };

        // Each image layer is stored under the entry name its id gives, whatever name it carried.
        var objects = new List<AnnotationObject>(normalized.Objects.Count);
        foreach (var annotation in normalized.Objects)
        {
            if (annotation is ImageLayerAnnotation layer)
            {
                var name = GetImageEntryName(layer.Id);
                entries.Add((name, layer.EncodedPng));
                // The manifest copy records the entry name the PNG is actually written under.
                objects.Add(layer with { AssetEntryName = name });
                continue;
            }

            objects.Add(annotation);
        }

        // The background gets an entry and a recorded name only when it has bytes. Otherwise the
        // name is cleared, so loading does not look for an entry that was never written.
        if (style.BackgroundImagePng is { Length: > 0 } background)
        {
            entries.Add((BackgroundImageEntryName, background));
            style = style with { BackgroundImageAssetEntryName = BackgroundImageEntryName };
        }
        else
        {
            style = style with { BackgroundImageAssetEntryName = null };
        }

        var manifest = new ProjectManifest(SchemaVersion, normalized.CropBounds, objects, style);
        // The manifest is serialized only after the loop and the style branch, because the objects
        // and style are final only then. Insert(0) puts it ahead of the original, giving the order
        // manifest, original, layers, background.
        entries.Insert(0, (ManifestEntryName, JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions)));

        using var buffer = new MemoryStream();
        // Disposing the archive writes the ZIP central directory, so the buffer is complete only
        // after this block ends. leaveOpen keeps the buffer usable afterwards.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (name, bytes) in entries)
            {
                cancellation.ThrowIfCancellationRequested();
                var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
                await using var output = entry.Open();
                await output.WriteAsync(bytes, cancellation).ConfigureAwait(false);
            }
        }

        // GetBuffer can return more bytes than were written, so only the first Length bytes are
        // passed on. The int cast holds because a MemoryStream cannot grow past int.MaxValue
        // bytes.
        await AtomicFileWriter.WriteAsync(path, buffer.GetBuffer().AsMemory(0, (int)buffer.Length), cancellation).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a project written by SaveAsync. A damaged, oversized or unknown file throws
    /// InvalidDataException.
    /// </summary>
    public static async Task<EditableProjectDocument> LoadAsync(string path, CancellationToken cancellation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellation.ThrowIfCancellationRequested();
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16, useAsync: true);
        ZipArchive archive;
        try
        {
            // leaveOpen is set because the file stream has its own await using and is disposed
            // there.
            archive = new ZipArchive(input, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException)
        {
            // Any failure to read the ZIP structure becomes one message saying the file is not a
            // project.
            throw new InvalidDataException("The file is not a GaldaVio project.");
        }

        using (archive)
        {
            // Entry.Length is the uncompressed size each entry declares, so both bounds are
            // checked before anything is inflated or decoded. For example, 4,097 entries are
            // rejected regardless of their size.
            if (archive.Entries.Count > MaximumEntries
                || archive.Entries.Sum(entry => entry.Length) > MaximumExpandedBytes)
            {
                throw new InvalidDataException("The GaldaVio project is larger than a project can be.");
            }

            var manifestBytes = await ReadEntryAsync(archive, ManifestEntryName, cancellation).ConfigureAwait(false);
            ProjectManifest? manifest;
            try
            {
                manifest = JsonSerializer.Deserialize<ProjectManifest>(manifestBytes, JsonOptions);
            }
            catch (JsonException exception)
            {
                throw new InvalidDataException("The GaldaVio project manifest is damaged.", exception);
            }

            // Only schema versions from 1 to SchemaVersion load. A 0, a missing value read as 0,
            // or a newer number is refused.
            if (manifest is null || manifest.SchemaVersion is < 1 or > SchemaVersion)
            {
                throw new InvalidDataException("The GaldaVio project was written by a version this one cannot read.");
            }

            var originalPng = await ReadEntryAsync(archive, OriginalEntryName, cancellation).ConfigureAwait(false);
            // Only the decoded frame is kept. The file name is passed along with the bytes.
            var original = ImportedImageLoader.Load(originalPng, Path.GetFileName(path)).Original;

            var objects = new List<AnnotationObject>(manifest.Objects?.Count ?? 0);
            // A manifest without an objects list loads as a project with no annotations.
            foreach (var annotation in manifest.Objects ?? [])
            {
                if (annotation is ImageLayerAnnotation layer)
                {
                    // The PNG is looked up by the name the layer id gives, not by any
                    // AssetEntryName in the manifest, so a layer whose entry is absent makes
                    // ReadEntryAsync throw.
                    var name = GetImageEntryName(layer.Id);
                    var png = await ReadEntryAsync(archive, name, cancellation).ConfigureAwait(false);
                    objects.Add(layer with { AssetEntryName = name, EncodedPng = png });
                    continue;
                }

                objects.Add(annotation);
            }

            var style = manifest.CanvasStyle ?? CanvasVisualStyle.Default;
            // The background is read only when the manifest names the fixed background entry. Any
            // other recorded name is dropped and no picture is loaded.
            style = style.BackgroundImageAssetEntryName == BackgroundImageEntryName
                ? style with { BackgroundImagePng = await ReadEntryAsync(archive, BackgroundImageEntryName, cancellation).ConfigureAwait(false) }
                : style with { BackgroundImageAssetEntryName = null };

            return new EditableProjectDocument(original, manifest.CropBounds, objects, style).Normalize();
        }
    }

    private static async Task<byte[]> ReadEntryAsync(ZipArchive archive, string name, CancellationToken cancellation)
    {
        var entry = archive.GetEntry(name)
            ?? throw new InvalidDataException($"The GaldaVio project is missing {name}.");
        // The declared size is checked before the buffer is allocated, so an entry claiming more
        // than 256 MiB is refused without any memory being reserved.
        if (entry.Length > MaximumEntryBytes)
        {
            throw new InvalidDataException($"The GaldaVio project entry {name} is too large.");
        }

        var bytes = new byte[entry.Length];
        await using var stream = entry.Open();
        // The read must fill the whole buffer, so a stream that ends before the declared length
        // makes the call throw.
        await stream.ReadExactlyAsync(bytes, cancellation).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// Objects and CanvasStyle are nullable so a manifest that lacks them still deserializes.
    /// LoadAsync then treats them as empty and as the default style.
    /// </summary>
    private sealed record ProjectManifest(
        int SchemaVersion,
        ImagePixelRect CropBounds,
        IReadOnlyList<AnnotationObject>? Objects,
        CanvasVisualStyle? CanvasStyle);
}
