/*
 * Upscaling contracts for BGRA byte buffers, plus enums for intro logo parts and for drawing
 * tilted 3D surfaces.
 */
namespace GaldaVio.Imaging;

internal interface IRasterUpscaler
{
    /// <summary>
    /// Failure comes back through the bool result and an out reason string, so callers branch on
    /// the return value instead of catching.
    /// </summary>
    bool TryScale2X(byte[] sourceBgra, int sourceWidth, int sourceHeight, out byte[] scaledBgra, out string failureReason);
}

internal interface IRasterUpscalerMetadata
{
    string ProviderId { get; }

    string TransformLabel { get; }
}

internal enum IntroLogoPart
{
    Tile,
    Mark,
    Offset
}

internal enum Tilt3DDrawOperation
{
    Stage = 1,
    Shadow = 2,
    Surface = 3
}

internal enum Tilt3DSurfaceQuality
{
    Draft,
    Preview,
    Video,
    Export
}
