/*
 * Keeps Whisper model files in a "Whisper" folder under the app's models directory and reports
 * each one's state from three files: the model itself, a ".verified" marker and a ".partial"
 * download. EnsureInstalledAsync returns the path of a verified model. It accepts a matching
 * marker, re-hashes an unmarked file, or otherwise downloads the model. Downloads run one at a
 * time behind a static semaphore and stream into the partial file, resuming with a Range request
 * when the server answers 206. The file then has to match the reviewed size, SHA-256 and SHA-1
 * before it is moved into place and marked, so later calls skip hashing until the file changes.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// Availability of one Whisper model in the private model directory.
/// </summary>
internal readonly record struct SpeechModelStatus(
    SpeechModelInfo Model,
    SpeechModelState State,
    string Path,
    long PartialBytes,
    string Message)
{
    public bool IsInstalled => State == SpeechModelState.Installed;
}

/// <summary>
/// Download progress reported to the UI.
/// </summary>
internal readonly record struct SpeechModelDownloadProgress(long ReceivedBytes, long TotalBytes, string Stage);

/// <summary>
/// Installs and removes reviewed Whisper models. A model is downloaded on
/// first use over HTTPS, resumed from a partial file where possible, and only
/// installed when its size, SHA-256 and SHA-1 match the reviewed values.
/// </summary>
internal sealed class WhisperModelManager
{
    /// <summary>
    /// 64L &lt;&lt; 20 is 64 MiB (67,108,864 bytes) of headroom that EnsureDiskSpace adds on top of
    /// the bytes still to download.
    /// </summary>
    private const long DiskSpaceMarginBytes = 64L << 20;
    /// <summary>
    /// 1 MiB is used both as the FileStream buffer size and as the read buffer for copying and
    /// hashing.
    /// </summary>
    private const int CopyBufferBytes = 1 << 20;
    /// <summary>
    /// Re-armed before every read in CopyToPartialAsync, so it bounds the gap between chunks, not
    /// the whole download.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>
    /// One client is shared by every instance and every download, so its handler settings apply to
    /// all model requests.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    // One model at a time: a second concurrent download of the same file would corrupt the partial file.
    private static readonly SemaphoreSlim DownloadGate = new(1, 1);

    public WhisperModelManager(AppPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Only the path is computed here; the directory is created by DownloadAsync, so Inspect on
        // a fresh install just finds no files.
        StorageDirectory = System.IO.Path.Combine(paths.ModelsDirectory, "Whisper");
    }

    public string StorageDirectory { get; }

    public string GetModelPath(SpeechModelInfo model) => System.IO.Path.Combine(StorageDirectory, model.FileName);

    public SpeechModelStatus Inspect(SpeechModelInfo model)
    {
        ArgumentNullException.ThrowIfNull(model);
        string path = GetModelPath(model);
        // This check comes first, so an unreviewed model is reported as Unreviewed even if a file
        // for it is already on disk.
        if (!model.HashesReviewed)
        {
            return new SpeechModelStatus(model, SpeechModelState.Unreviewed, path, 0, $"{model.DisplayName} has no reviewed SHA-256 yet (TO VERIFY), so GaldaVio will not download or use it.");
        }
        if (File.Exists(path) && MarkerMatches(model, path))
        {
            return new SpeechModelStatus(model, SpeechModelState.Installed, path, 0, $"{model.DisplayName} is installed and verified.");
        }
        string partial = PartialPath(model);
        long partialBytes = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        if (partialBytes <= 0)
        {
            // Size is shown in whole MiB by integer division, e.g. 147,951,465 bytes shows as 141
            // MB.
            return new SpeechModelStatus(model, SpeechModelState.NotInstalled, path, 0, $"{model.DisplayName} downloads once (about {model.SizeBytes / (1 << 20)} MB) to {StorageDirectory}.");
        }
        // Percentage uses integer math, e.g. 50 MiB of 200 MiB gives 25; Math.Max keeps a zero
        // SizeBytes from dividing by zero.
        return new SpeechModelStatus(model, SpeechModelState.PartiallyDownloaded, path, partialBytes, $"{model.DisplayName}: {partialBytes * 100 / Math.Max(1L, model.SizeBytes)}% downloaded; the download resumes where it stopped.");
    }

    /// <summary>
    /// Ensures the model file is present and verified, downloading it on first
    /// use. The hash verification only runs when the install marker is missing or
    /// stale — once a model verifies, later subtitle sessions pay no SHA-256 cost,
    /// and the marker (size + last-write time) forces a re-hash if the file ever changes.
    /// </summary>
    public async Task<string> EnsureInstalledAsync(SpeechModelInfo model, IProgress<SpeechModelDownloadProgress>? progress, CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Checked before taking the gate so an installed model returns at once, without waiting
        // behind another model's download.
        SpeechModelStatus status = Inspect(model);
        if (status.IsInstalled)
        {
            return status.Path;
        }
        if (status.State == SpeechModelState.Unreviewed)
        {
            throw new NotSupportedException(status.Message);
        }
        await DownloadGate.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Re-inspected inside the gate because a caller that held it may have finished this
            // same model while this one waited.
            status = Inspect(model);
            if (status.IsInstalled)
            {
                return status.Path;
            }
            // A model file without a matching marker, for example one whose last-write time
            // changed, is re-hashed before any download; only if that fails is the model fetched
            // again.
            if (File.Exists(status.Path) && await VerifyAsync(model, status.Path, progress, cancellation).ConfigureAwait(false))
            {
                WriteMarker(model, status.Path);
                return status.Path;
            }
            await DownloadAsync(model, progress, cancellation).ConfigureAwait(false);
            return GetModelPath(model);
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    /// <summary>
    /// Deletes the installed model, marker, and any partial download; returns bytes freed.
    /// </summary>
    public long Delete(SpeechModelInfo model)
    {
        ArgumentNullException.ThrowIfNull(model);
        long freed = 0;
        // Each existing file's length is added before it is deleted, so the result is 0 when
        // nothing was on disk.
        foreach (string path in new[] { GetModelPath(model), MarkerPath(model), PartialPath(model) })
        {
            if (File.Exists(path))
            {
                freed += new FileInfo(path).Length;
                File.Delete(path);
            }
        }
        return freed;
    }

    private async Task DownloadAsync(SpeechModelInfo model, IProgress<SpeechModelDownloadProgress>? progress, CancellationToken cancellation)
    {
        Uri uri = model.DownloadUri;
        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new NotSupportedException("Speech models are only downloaded over HTTPS.");
        }
        Directory.CreateDirectory(StorageDirectory);
        string partial = PartialPath(model);
        long existing = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // A partial file longer than the reviewed size cannot be a prefix of the model, so it is
        // discarded and the download restarts from byte 0.
        if (existing > model.SizeBytes)
        {
            File.Delete(partial);
            existing = 0;
        }
        // Only the missing bytes are checked, e.g. 40 MiB already downloaded of 140 MiB requires
        // 100 MiB plus the margin.
        EnsureDiskSpace(model.SizeBytes - existing);
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        if (existing > 0)
        {
            // Asks for bytes from the partial length to the end, e.g. "bytes=41943040-" after 40
            // MiB.
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
        }
        // HttpCompletionOption.ResponseHeadersRead streams the body; the read-stall
        // gate in CopyToPartialAsync bounds a connection that stops sending data.
        HttpResponseMessage response;
        try
        {
            response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
        }
        catch (HttpRequestException exception)
        {
            // Network failures become IOException with the host name; cancellation is not caught
            // here and propagates unchanged.
            throw new IOException($"Could not reach {uri.Host} to download the speech model: {exception.Message}", exception);
        }
        using (response)
        {
            // After automatic redirects the response's request URI is the final address, so this
            // catches a redirect that left HTTPS.
            Uri? finalAddress = response.RequestMessage?.RequestUri;
            if (finalAddress is not null && finalAddress.Scheme != Uri.UriSchemeHttps)
            {
                throw new IOException("The speech model download was redirected away from HTTPS and was stopped.");
            }
            // 416 means the server cannot serve from the partial length; deleting the partial
            // makes the next attempt start fresh.
            if (existing > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                File.Delete(partial);
                throw new IOException("The partial speech model download could not be resumed. Try again to start it over.");
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new IOException($"The speech model download failed (HTTP {(int)response.StatusCode} {response.ReasonPhrase}).");
            }
            // A server that ignores the Range header answers 200 with the full body, so resumption
            // is dropped and CopyToPartialAsync truncates the partial file instead of appending.
            existing = existing > 0 && response.StatusCode == System.Net.HttpStatusCode.PartialContent ? existing : 0;
            await CopyToPartialAsync(response, partial, existing, model.SizeBytes, progress, cancellation).ConfigureAwait(false);
        }

        // The complete partial file is verified before it replaces anything; a failed check
        // deletes it so no bad bytes are resumed later.
        if (!await VerifyAsync(model, partial, progress, cancellation).ConfigureAwait(false))
        {
            File.Delete(partial);
            throw new IOException($"The downloaded {model.DisplayName} failed its integrity check (size/SHA-256/SHA-1 did not match the reviewed values) and was deleted.");
        }
        string destination = GetModelPath(model);
        // Overwrite replaces a model file that existed but failed verification in
        // EnsureInstalledAsync.
        File.Move(partial, destination, overwrite: true);
        WriteMarker(model, destination);
        progress?.Report(new SpeechModelDownloadProgress(model.SizeBytes, model.SizeBytes, "Speech model ready"));
    }

    private static async Task CopyToPartialAsync(HttpResponseMessage response, string partial, long existing, long total, IProgress<SpeechModelDownloadProgress>? progress, CancellationToken cancellation)
    {
        await using Stream source = await response.Content.ReadAsStreamAsync(cancellation).ConfigureAwait(false);
        // Append continues a resumed download; Create truncates any stale partial when the server
        // sent the whole file.
        await using FileStream target = new(partial, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, CopyBufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] buffer = new byte[CopyBufferBytes];
        long received = existing;
        long lastReport = 0;
        using CancellationTokenSource stall = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        while (true)
        {
            stall.CancelAfter(StallTimeout);
            int read;
            try
            {
                read = await source.ReadAsync(buffer.AsMemory(), stall.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
            {
                throw new IOException("The speech model download stalled (no data for 60 s). Try again to resume it.");
            }
            if (read == 0)
            {
                break;
            }
            received += read;
            // Checked before writing, so bytes beyond the reviewed size never reach the partial
            // file.
            if (received > total)
            {
                throw new IOException("The server sent more data than the reviewed speech model size; the download was stopped.");
            }
            await target.WriteAsync(buffer.AsMemory(0, read), cancellation).ConfigureAwait(false);
            // Reports at most about every 512 KiB and once at the final byte, e.g. resuming at 10
            // MiB reports near 10.5 MiB, 11 MiB and so on.
            if (received - lastReport >= 512 * 1024 || received == total)
            {
                lastReport = received;
                progress?.Report(new SpeechModelDownloadProgress(received, total, "Downloading speech model"));
            }
        }
        // A stream that ends short leaves the received bytes in the partial file, so the next
        // attempt can resume from there.
        if (received != total)
        {
            throw new IOException($"The speech model download stopped early ({received:N0} of {total:N0} bytes). Try again to resume it.");
        }
    }

    private static async Task<bool> VerifyAsync(SpeechModelInfo model, string path, IProgress<SpeechModelDownloadProgress>? progress, CancellationToken cancellation)
    {
        long length = new FileInfo(path).Length;
        // The length check avoids hashing a file that cannot match.
        if (length != model.SizeBytes)
        {
            return false;
        }
        progress?.Report(new SpeechModelDownloadProgress(0, length, "Verifying speech model"));
        using System.Security.Cryptography.IncrementalHash sha256 = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        using System.Security.Cryptography.IncrementalHash sha1 = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA1);
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferBytes, FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] buffer = new byte[CopyBufferBytes];
        long done = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer.AsMemory(), cancellation).ConfigureAwait(false)) > 0)
        {
            sha256.AppendData(buffer, 0, read);
            sha1.AppendData(buffer, 0, read);
            done += read;
            // Reports when this read crossed a 32 MiB boundary: with 1 MiB reads, done = 32 MiB
            // leaves low bits 0 < read and reports, while done = 33 MiB leaves 1 MiB, which is not
            // less than read.
            if ((done & ((32L << 20) - 1)) < read)
            {
                progress?.Report(new SpeechModelDownloadProgress(done, length, "Verifying speech model"));
            }
        }
        // Hex digests are compared case-insensitively, and both hashes must match for the file to
        // count as verified.
        return string.Equals(Convert.ToHexString(sha256.GetHashAndReset()), model.Sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Convert.ToHexString(sha1.GetHashAndReset()), model.Sha1, StringComparison.OrdinalIgnoreCase);
    }

    private void EnsureDiskSpace(long neededBytes)
    {
        // With no drive root the space check is skipped, as it is below for a drive that is not
        // ready.
        string? root = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(StorageDirectory));
        if (string.IsNullOrEmpty(root))
        {
            return;
        }
        DriveInfo drive = new(root);
        // For example, 150 MiB needed passes only with at least 214 MiB free once the margin is
        // added.
        if (drive.IsReady && drive.AvailableFreeSpace < neededBytes + DiskSpaceMarginBytes)
        {
            throw new IOException(System.FormattableString.Invariant($"Not enough free space on {drive.Name} for the speech model: {neededBytes / (1L << 20)} MB needed, {drive.AvailableFreeSpace / (1L << 20)} MB free."));
        }
    }

    private string PartialPath(SpeechModelInfo model) => GetModelPath(model) + ".partial";

    private string MarkerPath(SpeechModelInfo model) => GetModelPath(model) + ".verified";

    /// <summary>
    /// The marker ties the reviewed SHA-256 to the file's length and last-write ticks, so any
    /// change to size or timestamp makes MarkerMatches false and forces a re-hash.
    /// </summary>
    private static string MarkerText(SpeechModelInfo model, FileInfo file) => System.FormattableString.Invariant($"{model.Sha256}|{file.Length}|{file.LastWriteTimeUtc.Ticks}");

    /// <summary>
    /// Read failures count as no marker, which sends EnsureInstalledAsync to re-verify the file
    /// rather than trust it.
    /// </summary>
    private bool MarkerMatches(SpeechModelInfo model, string path)
    {
        try
        {
            string marker = MarkerPath(model);
            return File.Exists(marker) && string.Equals(File.ReadAllText(marker).Trim(), MarkerText(model, new FileInfo(path)), StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    private void WriteMarker(SpeechModelInfo model, string path)
    {
        File.WriteAllText(MarkerPath(model), MarkerText(model, new FileInfo(path)));
    }

    private static HttpClient CreateHttpClient()
    {
        // Up to five redirects are followed, and connecting is limited to 20 seconds; reads are
        // bounded separately by the stall timer.
        HttpClient client = new(new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 5, ConnectTimeout = TimeSpan.FromSeconds(20) }, disposeHandler: true)
        {
            // No overall timeout: large downloads are bounded by the read-stall check in CopyToPartialAsync.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("GaldaVioPro/0.5 (speech-model-download)");
        return client;
    }
}
