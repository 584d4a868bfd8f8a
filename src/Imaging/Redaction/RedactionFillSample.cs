namespace GaldaVio.Imaging.Redaction;

/// <summary>Non-transparent BGRA sample measured outside an edited rectangle.</summary>
internal readonly record struct RedactionFillSample(int X, int Y, uint Color);
