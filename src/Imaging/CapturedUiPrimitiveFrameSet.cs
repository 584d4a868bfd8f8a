namespace GaldaVio.Imaging;

/// <summary>The pixel layout the UI primitive passes read and write: tightly packed BGRA rows.</summary>
internal static class CapturedUiPrimitiveFrameSet
{
    /// <summary>Bytes in one BGRA pixel.</summary>
    public const int BytesPerPixel = 4;
}
