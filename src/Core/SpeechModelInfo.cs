namespace GaldaVio.Core;

/// <summary>
/// One Whisper checkpoint the app can use for auto-captions. A model is downloaded and used only
/// when HashesReviewed is true and the file matches SizeBytes, Sha256 and Sha1.
/// </summary>
internal sealed record SpeechModelInfo(
    string Id,
    string DisplayName,
    string FileName,
    long SizeBytes,
    Uri DownloadUri,
    string? Sha256,
    string? Sha1)
{
    public bool HashesReviewed => !string.IsNullOrWhiteSpace(Sha256) && !string.IsNullOrWhiteSpace(Sha1);
}
