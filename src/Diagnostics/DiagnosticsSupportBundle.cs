/*
 * Writes a support zip holding runtime metadata, the diagnostics log when it exists, and a readme.
 * Export builds the archive in a uniquely named sibling file and moves it onto the destination
 * only after the zip has been fully written and closed. A failed export therefore leaves any
 * existing file at the destination untouched, and the finally block removes the leftover partial
 * file.
 */
using System.IO.Compression;
using System.Text.Json;
using GaldaVio.Core;

namespace GaldaVio.Diagnostics;

internal static class DiagnosticsSupportBundle
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static void Export(AppPaths paths, string destinationPath, IReadOnlyDictionary<string, string>? motion = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);

        // Resolving to a full path lets GetDirectoryName find a parent for relative input. It
        // returns null only for a root path, which is rejected.
        destinationPath = Path.GetFullPath(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath) ??
                                  throw new InvalidOperationException("Diagnostics bundle destination has no parent directory."));
        // The GUID suffix keeps concurrent exports to the same destination from colliding, and
        // CreateNew fails rather than reuse an existing file.
        var partialPath = destinationPath + ".partial-" + Guid.NewGuid().ToString("N");
        try
        {
            // Both usings must end before the move, because ZipArchive writes its central
            // directory when disposed. leaveOpen is false so the archive closes the file stream.
            using (var output = new FileStream(partialPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, false))
            {
                AddMetadata(archive, motion);
                AddDiagnostics(archive, paths.DiagnosticsFile);
                AddReadme(archive);
            }

            File.Move(partialPath, destinationPath, overwrite: true);
        }
        finally
        {
            // After a successful move the partial file no longer exists, so this only cleans up
            // after a failure.
            TryDelete(partialPath);
        }
    }

    private static void AddMetadata(ZipArchive archive,
                                    IReadOnlyDictionary<string, string>? motion)
    {
        // Motion is serialized as given, so a null dictionary appears as a null property.
        var metadata = new
        {
            GeneratedAtUtc = DateTimeOffset.UtcNow,
            AppVersion = typeof(DiagnosticsSupportBundle).Assembly.GetName().Version?.ToString() ?? "unknown",
            OSVersion = Environment.OSVersion.VersionString,
            ProcessArchitecture = Environment.Is64BitProcess ? "x64" : "x86",
            DotNetRuntime = Environment.Version.ToString(),
            Motion = motion
        };
        using var stream = archive.CreateEntry("environment.json", CompressionLevel.Fastest).Open();
        JsonSerializer.Serialize(stream, metadata, JsonOptions);
    }

    private static void AddDiagnostics(ZipArchive archive, string diagnosticsPath)
    {
        // A missing log is not an error; the bundle is still produced with only the metadata and
        // the readme.
        if (!File.Exists(diagnosticsPath))
        {
            return;
        }

        using var output = archive.CreateEntry("diagnostics.jsonl", CompressionLevel.Fastest).Open();
        // ReadWrite and Delete sharing let the copy proceed while another handle still has the log
        // open for writing or deletes it.
        using var input = new FileStream(
            diagnosticsPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            bufferSize: 64 * 1024,
            options: FileOptions.SequentialScan);
        input.CopyTo(output);
    }

    private static void AddReadme(ZipArchive archive)
    {
        // Disposing the writer flushes the text and closes the entry stream before the archive
        // itself is closed.
        using var writer = new StreamWriter(archive.CreateEntry("README.txt", CompressionLevel.Fastest).Open());
        writer.Write("GaldaVio Pro diagnostics support bundle\r\n\r\n" +
                     "This bundle contains structured diagnostics and basic runtime metadata only. " +
                     "It does not include captured images, clipboard contents, OCR text, project files, or account credentials.\r\n");
    }

    /// <summary>
    /// Cleanup is best-effort: only IO and access errors are ignored, so they do not hide the
    /// exception that triggered the finally block.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
