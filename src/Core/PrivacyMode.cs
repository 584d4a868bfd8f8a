namespace GaldaVio.Core;

/// <summary>
/// How a privacy region hides what is under it. Blur and Pixelate soften the pixels; Secure through CustomGradient are opaque covers (the auto ones take their colours from the frame around the region). Names the callers use for the same mode share its value.
/// </summary>
internal enum PrivacyMode
{
    Blur,
    PixelBlur = Blur,
    Pixelate,
    Secure,
    SecureRedact = Secure,
    SecureRedaction = Secure,
    Redact = Secure,
    Opaque = Secure,
    Blackout = Secure,
    SolidBlack = Secure,
    SolidBlock = Secure,
    AutoSolid,
    Solid = AutoSolid,
    AverageColor = AutoSolid,
    AutoSolidRedaction = AutoSolid,
    ReplaceWithSampledColor = AutoSolid,
    GreenScreen = AutoSolid,
    AutoGradient,
    Gradient = AutoGradient,
    GradientColor = AutoGradient,
    AutoGradientRedaction = AutoGradient,
    SmoothGradient = AutoGradient,
    Linear = AutoGradient,
    CustomSolid,
    CustomColor = CustomSolid,
    CustomSolidRedaction = CustomSolid,
    SolidColor = CustomSolid,
    Glassmorphism = CustomSolid,
    CustomGradient,
    CustomGradientRedaction = CustomGradient,
    ColorGradient = CustomGradient,
    Radial = CustomGradient,
    Bright = CustomGradient,
    MatchedInpaint,
    MatchedPixelate
}
