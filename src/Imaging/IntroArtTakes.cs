using GaldaVio.Core;
using SkiaSharp;
using System.Collections.Generic;

namespace GaldaVio.Imaging;

/// <summary>
/// One background/screen/logo choice for a layer: its colours, whether they are used as given, and the two images
/// <see cref="A"/> and <see cref="B"/>.
/// </summary>
internal sealed record IntroArtTakes(IntroLayer Layer, IReadOnlyList<SKColor> Colors, bool AsGiven, SKImage A, SKImage B);
