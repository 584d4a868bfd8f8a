/*
 * Converts between 8-bit sRGB BGRA bytes and linear-light Vector3 colors (X red, Y green, Z blue)
 * through the sRGB transfer curve, using lookup tables to decode bytes and to re-encode.
 */
using System.Numerics;

namespace GaldaVio.Imaging;

internal static class RecordingFilterColor
{
    private static readonly float[] Linear = Enumerable.Range(0, 256).Select(static i => Decode(i / 255f)).ToArray();
    /// <summary>
    /// The encoding curve is sampled at 65536 steps over linear 0 to 1, so Lookup avoids a Pow call
    /// per channel.
    /// </summary>
    private static readonly float[] Encoded = Enumerable.Range(0, 65536).Select(static i => Encode(i / 65535f)).ToArray();

    public static Vector3 Read(byte[] pixels, int offset) => new(Linear[pixels[offset + 2]], Linear[pixels[offset + 1]], Linear[pixels[offset]]);
    public static float Luminance(Vector3 color) => Vector3.Dot(color, new Vector3(0.2126f, 0.7152f, 0.0722f));
    public static Vector3 ToEncoded(Vector3 linear) => new(Lookup(linear.X), Lookup(linear.Y), Lookup(linear.Z));
    public static Vector3 ToLinear(Vector3 encoded) => new(Decode(encoded.X), Decode(encoded.Y), Decode(encoded.Z));

    public static void Write(byte[] pixels, int offset, Vector3 linear)
    {
        var encoded = ToEncoded(linear) * 255f;
        pixels[offset] = (byte)Math.Clamp((int)(encoded.Z + 0.5f), 0, 255);
        pixels[offset + 1] = (byte)Math.Clamp((int)(encoded.Y + 0.5f), 0, 255);
        pixels[offset + 2] = (byte)Math.Clamp((int)(encoded.X + 0.5f), 0, 255);
    }

    /// <summary>
    /// Rounds to the nearest table entry and clamps out-of-range input; linear 0.5 hits index
    /// 32768, encoded about 0.735, which Write stores as 188.
    /// </summary>
    private static float Lookup(float linear) => Encoded[Math.Clamp((int)(linear * 65535f + 0.5f), 0, 65535)];
    private static float Decode(float value) => value <= 0.04045f ? value / 12.92f : MathF.Pow((value + 0.055f) / 1.055f, 2.4f);
    private static float Encode(float value) => value <= 0.0031308f ? value * 12.92f : 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;
}
