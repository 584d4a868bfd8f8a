using System.Numerics;
using System.Threading.Tasks;

namespace GaldaVio.Imaging;

/// <summary>
/// Smooths the skin in a camera picture while structure stays crisp.
///
/// Each color channel runs through a guided filter, which keeps a pixel close to itself where the local
/// variance is high and smooths it where the neighbourhood is flat. The filtered result is blended in only
/// where a soft YCbCr skin mask says the pixel is skin, so the rest of the picture stays untouched.
///
/// The working planes are reused across calls, so one instance must not be used from several threads at once.
/// Box means are computed in running-sum form, so a pass costs the same whatever its radius.
/// </summary>
internal sealed class RecordingWebcamSmoothing
{
    // r, g, b, the skin mask, then four working planes per channel.
    private const int PlaneCount = 4 + 4 * 3;

    private float[] _planes = [];
    private float[] _scratch = [];

    public void Apply(byte[] pixels, int width, int height, int strength)
    {
        // Below 4 pixels on a side, or with no strength, the pixels are left as they are.
        if (strength <= 0 || width < 4 || height < 4)
        {
            return;
        }

        float amount = Math.Clamp(strength, 0, 100) / 100f;
        int count = width * height;
        if (_planes.Length < count * PlaneCount)
        {
            _planes = new float[count * PlaneCount];
        }
        if (_scratch.Length < count * 3)
        {
            _scratch = new float[count * 3];
        }

        // The radius grows with picture size and strength: a 400 px side at strength 100 gives 12,
        // at strength 0 it gives 3; always 1..48.
        int radius = Math.Clamp((int)Math.Round(Math.Min(width, height) * (0.008 + 0.022 * amount)), 1, 48);
        // Epsilon is in 0..255 pixel units, squared to compare with variance; a higher strength
        // flattens more detail, from 16 up to 324.
        float epsilon = 4 + 14 * amount;
        epsilon *= epsilon;

        float[] planes = _planes;
        float[] scratch = _scratch;
        Split(pixels, count);
        BuildSkinMask(count);

        int skin = 3 * count;
        BoxBlur(planes, skin, scratch, 0, width, height, radius);

        // Each channel is filtered independently with its own slice of the scratch area, so the three run in parallel.
        Parallel.For(0, 3, channel =>
        {
            int source = channel * count;
            int mean = (4 + channel * 4) * count;
            int square = mean + count;
            int means = square + count;
            int squares = means + count;
            // Each channel uses its own count-sized slice of the scratch area, which is why
            // scratch holds three planes.
            int working = channel * count;

            for (int i = 0; i < count; i++)
            {
                float value = planes[source + i];
                planes[mean + i] = value;
                planes[square + i] = value * value;
            }
            BoxBlur(planes, mean, scratch, working, width, height, radius);
            BoxBlur(planes, square, scratch, working, width, height, radius);

            for (int i = 0; i < count; i++)
            {
                float local = planes[mean + i];
                // Rounding in the float blur can give a small negative value, so variance is held
                // at zero or above.
                float variance = Math.Max(0, planes[square + i] - local * local);
                float gain = variance / (variance + epsilon);
                planes[means + i] = gain;
                // The gain and offset are stored in the means and squares planes, which are free
                // after this.
                planes[squares + i] = local - gain * local;
            }
            BoxBlur(planes, means, scratch, working, width, height, radius);
            BoxBlur(planes, squares, scratch, working, width, height, radius);

            for (int i = 0; i < count; i++)
            {
                // The result goes into the mean plane, which the final blend reads at 4, 8 and 12
                // times count.
                planes[mean + i] = planes[means + i] * planes[source + i] + planes[squares + i];
            }
        });

        // The skin mask is soft and blurred, so the blend fades out at its edges instead of switching hard.
        float mix = 0.85f * amount;
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                float strengthSkin = mix * planes[skin + index];
                // Pixels with next to no skin weight are skipped so they keep their exact bytes.
                if (strengthSkin <= 0.002f)
                {
                    continue;
                }

                int at = index * 4;
                pixels[at + 2] = Blend(pixels[at + 2], planes[4 * count + index], strengthSkin);
                pixels[at + 1] = Blend(pixels[at + 1], planes[8 * count + index], strengthSkin);
                pixels[at] = Blend(pixels[at], planes[12 * count + index], strengthSkin);
            }
        });
    }

    private static byte Blend(byte original, float smoothed, float weight)
    {
        return (byte)Math.Clamp((int)(original + (smoothed - original) * weight + 0.5f), 0, 255);
    }

    private void Split(byte[] pixels, int count)
    {
        for (int i = 0; i < count; i++)
        {
            int at = i * 4;
            _planes[i] = pixels[at + 2];
            _planes[count + i] = pixels[at + 1];
            _planes[2 * count + i] = pixels[at];
        }
    }

    /// <summary>
    /// A soft 0..1 mask of skin in the frame: YCbCr bounds (Cb 77..127, Cr 133..173) with a feathered edge,
    /// times a luma band (40..245) that drops very dark and very bright pixels.
    /// </summary>
    private void BuildSkinMask(int count)
    {
        for (int i = 0; i < count; i++)
        {
            float red = _planes[i];
            float green = _planes[count + i];
            float blue = _planes[2 * count + i];
            float luma = 0.299f * red + 0.587f * green + 0.114f * blue;
            float cb = 128f - 0.168736f * red - 0.331264f * green + 0.5f * blue;
            float cr = 128f + 0.5f * red - 0.418688f * green - 0.081312f * blue;
            // The three bands multiply, so a pixel must fall in all of them to count fully as
            // skin.
            _planes[3 * count + i] = Band(cb, 77f, 127f, 10f) * Band(cr, 133f, 173f, 10f) * Band(luma, 40f, 245f, 25f);
        }
    }

    private static float Band(float value, float low, float high, float feather)
    {
        if (value >= low && value <= high)
        {
            return 1f;
        }
        // Outside the band the value falls off linearly to zero over feather units.
        return value < low ? Math.Max(0f, 1f - (low - value) / feather) : Math.Max(0f, 1f - (value - high) / feather);
    }

    /// <summary>
    /// A separable box blur of one plane in place: rows into the scratch area at <paramref name="scratchOffset"/>,
    /// then columns back into the plane at <paramref name="offset"/>, with the edges clamped.
    /// </summary>
    private static void BoxBlur(float[] planes, int offset, float[] scratch, int scratchOffset, int width, int height, int radius)
    {
        // The window always covers 2 * radius + 1 samples, with repeated edge samples, so norm is
        // fixed.
        float norm = 1f / (2 * radius + 1);

        for (int row = 0; row < height; row++)
        {
            int source = offset + row * width;
            int target = scratchOffset + row * width;

            float sum = 0f;
            for (int i = -radius; i <= radius; i++)
            {
                sum += planes[source + Math.Clamp(i, 0, width - 1)];
            }

            for (int x = 0; x < width; x++)
            {
                scratch[target + x] = sum * norm;
                // The running sum adds the sample entering the window and drops the one leaving
                // it; both indices are clamped to the edge.
                sum += planes[source + Math.Min(width - 1, x + radius + 1)] - planes[source + Math.Max(0, x - radius)];
            }
        }

        for (int x = 0; x < width; x++)
        {
            float sum = 0f;
            for (int i = -radius; i <= radius; i++)
            {
                sum += scratch[scratchOffset + Math.Clamp(i, 0, height - 1) * width + x];
            }

            for (int y = 0; y < height; y++)
            {
                planes[offset + y * width + x] = sum * norm;
                sum += scratch[scratchOffset + Math.Min(height - 1, y + radius + 1) * width + x] -
                       scratch[scratchOffset + Math.Max(0, y - radius) * width + x];
            }
        }
    }
}
