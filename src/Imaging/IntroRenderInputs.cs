using SkiaSharp;
using System.Collections.Generic;

namespace GaldaVio.Imaging;

/// <summary>
/// Everything <see cref="IntroRenderer"/> reads outside of the intro timeline: the resolved copy and style overrides,
/// the decoded brand logo, the screen images and the handoff still. <see cref="Handoff"/> and <see cref="LogoVector"/>
/// are optional and default to null.
/// </summary>
internal sealed record IntroRenderInputs(
    string Headline, string Subtitle, string Kicker, string Keyword, int KeywordOccurrence,
    uint TextColorOverride, uint AccentColorOverride, string FontFamilyOverride, double TextScale,
    SKBitmap Logo, IReadOnlyList<SKBitmap> Screens, bool DrawStyleBackground,
    SKBitmap Handoff = null, IntroVectorLogo LogoVector = null);
