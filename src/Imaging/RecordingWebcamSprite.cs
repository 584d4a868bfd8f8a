/*
 * Holds one drawn camera layer: premultiplied BGRA pixels with rows Width×4 bytes apart, its
 * top-left position in the frame, and a flag carried through unchanged.
 */
namespace GaldaVio.Imaging;

internal sealed class RecordingWebcamSprite
{
    public RecordingWebcamSprite(byte[] pixels, int left, int top, int width, int height, bool takesSceneLook)
    {
        Pixels = pixels;
        Left = left;
        Top = top;
        Width = width;
        Height = height;
        TakesSceneLook = takesSceneLook;
    }

    public byte[] Pixels { get; }
    public int Left { get; }
    public int Top { get; }
    public int Width { get; }
    public int Height { get; }
    public bool TakesSceneLook { get; }
}
