/*
 * Upscales BGRA pictures 2x with ONNX Runtime. TryCreate loads the first .onnx file in the models
 * folder and returns null when there is no folder, no model, a model with no inputs or a load
 * error. TryScale2X checks the size, packs the picture into planar RGB floats and runs the session
 * under a lock. It accepts only a 2x or 4x result and averages a 4x result down to 2x. It then
 * writes the colour back as BGR and takes alpha from a Lanczos upsample. Dispose releases the
 * session.
 */
using GaldaVio.Core;
using GaldaVio.Imaging;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace GaldaVio.App;

/// <summary>
/// The RealESRGAN 2x upscale, run with ONNX Runtime on a model the user placed in the
/// RealESRGAN models folder (none is shipped). The model takes RGB in 0..1 as [1, 3, H, W] and
/// gives the picture back two (or four, then halved) times larger; alpha is upsampled alongside.
/// </summary>
internal sealed class WindowsRealEsrganWinMlUpscaler : IRasterUpscaler, IRasterUpscalerMetadata, IDisposable
{
    /// <summary>Larger pictures are refused rather than run out of memory in one pass.</summary>
    private const long MaximumSourcePixels = 4_194_304;

    private readonly InferenceSession _session;
    private readonly string _input;
    /// <summary>
    /// Calls to Run through this instance go one at a time through this lock.
    /// </summary>
    private readonly object _runGate = new();

    private WindowsRealEsrganWinMlUpscaler(InferenceSession session)
    {
        _session = session;
        // TryCreate refuses a session with no inputs, so First always finds a name here.
        _input = session.InputMetadata.Keys.First();
    }

    public string ProviderId => "realesrgan-onnx";

    public string TransformLabel => "realesrgan-onnx-upscale-2x";

    /// <summary>Null when the models folder holds no model or the model cannot be loaded.</summary>
    public static WindowsRealEsrganWinMlUpscaler? TryCreate(AppPaths paths)
    {
        try
        {
            if (!Directory.Exists(paths.RealEsrganModelsDirectory))
            {
                return null;
            }

            // Case-insensitive ordinal order picks the same model each time several are present,
            // e.g. "a.onnx" before "B.onnx".
            var model = Directory.EnumerateFiles(paths.RealEsrganModelsDirectory, "*.onnx").OrderBy(path => path, StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            if (model is null)
            {
                return null;
            }

            using var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            var session = new InferenceSession(model, options);
            if (session.InputMetadata.Count == 0)
            {
                session.Dispose();
                return null;
            }

            return new WindowsRealEsrganWinMlUpscaler(session);
        }
        catch (Exception exception) when (exception is OnnxRuntimeException or IOException or UnauthorizedAccessException or DllNotFoundException or TypeInitializationException)
        {
            return null;
        }
    }

    public bool TryScale2X(byte[] sourceBgra, int sourceWidth, int sourceHeight, out byte[] scaledBgra, out string failureReason)
    {
        scaledBgra = null!;
        failureReason = null!;
        if (sourceWidth <= 0 || sourceHeight <= 0 || sourceBgra.Length < (long)sourceWidth * sourceHeight * 4)
        {
            failureReason = "realesrgan-invalid-source-size";
            return false;
        }

        // The limit is 2048 x 2048: a 2048 x 2048 source passes, while 2049 x 2048 is refused.
        if ((long)sourceWidth * sourceHeight > MaximumSourcePixels)
        {
            failureReason = "realesrgan-source-too-large";
            return false;
        }

        var plane = sourceWidth * sourceHeight;
        // The tensor is laid out as a whole R plane, then G, then B; BGRA byte offsets 2, 1 and 0
        // feed them.
        var input = new DenseTensor<float>([1, 3, sourceHeight, sourceWidth]);
        var buffer = input.Buffer.Span;
        for (var index = 0; index < plane; index++)
        {
            buffer[index] = sourceBgra[index * 4 + 2] / 255f;
            buffer[plane + index] = sourceBgra[index * 4 + 1] / 255f;
            buffer[2 * plane + index] = sourceBgra[index * 4] / 255f;
        }

        float[] result;
        int outWidth, outHeight;
        lock (_runGate)
        {
            using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor(_input, input)]);
            var tensor = outputs[0].AsTensor<float>();
            // The last two dimensions are taken as height and width.
            outHeight = tensor.Dimensions[^2];
            outWidth = tensor.Dimensions[^1];
            result = tensor.ToArray();
        }

        // Integer division gives the factor, e.g. 100 wide to 400 gives 4. A 3x model gives 3 and
        // is refused, and the height must scale by the same factor.
        var factor = outWidth / sourceWidth;
        if (factor is not (2 or 4) || outWidth != sourceWidth * factor || outHeight != sourceHeight * factor)
        {
            failureReason = "realesrgan-model-scale-unsupported";
            return false;
        }

        // Alpha is not in the model's picture: it comes from the plain upsample.
        var alpha = BoundedLanczosResampler.Scale2X(sourceBgra, sourceWidth, sourceHeight);
        int width = sourceWidth * 2, height = sourceHeight * 2, outPlane = outWidth * outHeight;
        var scaled = new byte[width * height * 4];
        // Step 1 copies each 2x value as it is. Step 2 averages a 2x2 block: output pixel (x, y)
        // reads 4x rows 2y..2y+1 and columns 2x..2x+1.
        var step = factor / 2;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var target = (y * width + x) * 4;
                for (var channel = 0; channel < 3; channel++)
                {
                    float sum = 0;
                    for (var dy = 0; dy < step; dy++)
                    {
                        for (var dx = 0; dx < step; dx++)
                        {
                            sum += result[channel * outPlane + (y * step + dy) * outWidth + x * step + dx];
                        }
                    }

                    // Model channel 0 (R) lands at BGRA offset 2. Values are clamped because the
                    // model can return values outside 0..1.
                    scaled[target + 2 - channel] = (byte)Math.Clamp(MathF.Round(sum / (step * step) * 255f), 0f, 255f);
                }

                // The Lanczos result has the same 2x size, so the same target index addresses its
                // alpha.
                scaled[target + 3] = alpha[target + 3];
            }
        }

        scaledBgra = scaled;
        return true;
    }

    public void Dispose() => _session.Dispose();
}
