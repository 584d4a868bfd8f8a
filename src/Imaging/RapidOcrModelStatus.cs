namespace GaldaVio.Imaging;

/// <summary>Whether the RapidOCR models verify, and a line for the settings page saying so.</summary>
internal sealed record RapidOcrModelStatus(bool Ready, string Message);
