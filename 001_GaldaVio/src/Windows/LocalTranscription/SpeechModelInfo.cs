namespace GaldaVio.Windows.LocalTranscription;

/// <summary>
/// One downloadable Whisper checkpoint. <see cref="HashesReviewed"/> is true only when
/// <see cref="Sha256"/> and <see cref="Sha1"/> hold checked digests of the file; an unreviewed
/// model is never downloaded or loaded.
/// </summary>
/// <param name="Id">The checkpoint id, such as "tiny.en" or "base".</param>
/// <param name="DisplayName">The settings label, "Name · detail".</param>
/// <param name="FileName">The file name in the model folder.</param>
/// <param name="DownloadUri">Where the file is fetched from.</param>
/// <param name="SizeBytes">The exact file size.</param>
internal sealed record SpeechModelInfo(
    string Id,
    string DisplayName,
    string FileName,
    Uri DownloadUri,
    long SizeBytes,
    string Sha256,
    string Sha1,
    bool HashesReviewed);
