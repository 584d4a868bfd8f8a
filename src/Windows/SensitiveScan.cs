using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>The verdict and the text analysis produced from one extraction.</summary>
internal sealed record SensitiveScan(SensitiveTextVerdict Verdict, CapturedTextAnalysisResult Analysis);
