/*
 * Routes 2x BGRA upscaling to a provider registered per backend, with a bounded Lanczos resampler
 * as the fallback. Providers live in a static dictionary guarded by one lock, and registering a
 * backend again replaces its earlier provider. Scale2X looks the provider up under the lock but
 * calls it outside, so a slow upscale does not block registration. Every path returns pixels: an
 * unregistered backend, a provider that fails, returns no pixels or throws all yield the fallback
 * result, with a label and reason naming the cause.
 */
using GaldaVio.Core;

namespace GaldaVio.Imaging;

/// <summary>
/// UsedFallback is true and FallbackReason is set only when Fallback built the result.
/// </summary>
internal sealed record RasterUpscaleResult(
    byte[] Pixels,
    string TransformLabel,
    bool UsedFallback,
    string? FallbackReason);

internal static class RasterUpscaleRouter
{
    private static readonly object Gate = new();
    private static readonly Dictionary<RasterUpscaleBackend, IRasterUpscaler> Providers = new();

    public static void ConfigureProvider(RasterUpscaleBackend backend, IRasterUpscaler provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        lock (Gate)
        {
            Providers[backend] = provider;
        }
    }

    public static bool IsProviderConfigured(RasterUpscaleBackend backend)
    {
        lock (Gate)
        {
            return Providers.ContainsKey(backend);
        }
    }

    public static RasterUpscaleResult Scale2X(
        RasterUpscaleBackend backend,
        byte[] sourceBgra,
        int sourceWidth,
        int sourceHeight)
    {
        ArgumentNullException.ThrowIfNull(sourceBgra);
        IRasterUpscaler? provider;
        lock (Gate)
        {
            Providers.TryGetValue(backend, out provider);
        }

        if (provider is not null)
        {
            // Providers without metadata are reported under generic id and label strings.
            var metadata = provider as IRasterUpscalerMetadata;
            var id = metadata?.ProviderId ?? "preferred-upscaler";
            var label = metadata?.TransformLabel ?? "preferred-raster-upscale-2x";
            try
            {
                // Success needs both a true return and non-null pixels; otherwise the provider's
                // failure text is used, or "<id>-unavailable" when it gave none.
                if (provider.TryScale2X(sourceBgra, sourceWidth, sourceHeight, out var pixels, out var failure) &&
                    pixels is not null)
                {
                    return new RasterUpscaleResult(pixels, label, false, null);
                }

                return Fallback(sourceBgra, sourceWidth, sourceHeight, failure ?? id + "-unavailable");
            }
            catch (Exception exception)
            {
                // The HResult is written as eight hex digits; for example -2146233079 becomes
                // "preferred-upscaler-runtime:80131509".
                return Fallback(sourceBgra, sourceWidth, sourceHeight, $"{id}-runtime:{(uint)exception.HResult:X8}");
            }
        }

        // RealEsrgan gets its own reason, while other backends use their id, for example Fsr1
        // gives "fsr1-not-configured".
        var reason = backend == RasterUpscaleBackend.RealEsrgan
            ? "realesrgan-model-required"
            : BackendId(backend) + "-not-configured";
        return Fallback(sourceBgra, sourceWidth, sourceHeight, reason);
    }

    private static string BackendId(RasterUpscaleBackend backend) => backend switch
    {
        RasterUpscaleBackend.Fsr1 => "fsr1",
        RasterUpscaleBackend.Anime4KLineArt => "anime4k-lineart",
        RasterUpscaleBackend.RealEsrgan => "realesrgan",
        _ => "raster-upscaler"
    };

    private static RasterUpscaleResult Fallback(
        byte[] sourceBgra,
        int sourceWidth,
        int sourceHeight,
        string reason)
    {
        // The label carries the reason, for example
        // "bounded-lanczos2-upscale-2x:fallback=fsr1-not-configured".
        var pixels = BoundedLanczosResampler.Scale2X(sourceBgra, sourceWidth, sourceHeight);
        return new RasterUpscaleResult(
            pixels,
            "bounded-lanczos2-upscale-2x:fallback=" + reason,
            true,
            reason);
    }
}
