using System.Runtime.InteropServices;
using System.Security.Cryptography;
using LibraryLoader = Whisper.net.LibraryLoader;
using RuntimeLibrary = Whisper.net.LibraryLoader.RuntimeLibrary;
using RuntimeOptions = Whisper.net.LibraryLoader.RuntimeOptions;
using GaldaVio.Core;
using Whisper.net;

namespace GaldaVio.Windows.LocalTranscription;

/// <summary>The private whisper.dll family written by the installer.</summary>
internal static class WhisperNativeRuntime
{
    public static string Directory => Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64");

    /// <summary>Set when the pinned bundle is incomplete or any file in it does not match the reviewed hash.</summary>
    public static string? Problem => VerificationError.Value;

    /// <summary>The DTW alignment-head preset for a checkpoint: the .en checkpoints use the English-only
    /// presets, the multilingual tiny/base/small checkpoints their own. Other models have no preset and
    /// keep the approximated timestamps.</summary>
    public static WhisperAlignmentHeadsPreset AlignmentPreset(SpeechModelInfo model) => model.Id switch
    {
        "tiny.en" => WhisperAlignmentHeadsPreset.TinyEn,
        "tiny" => WhisperAlignmentHeadsPreset.Tiny,
        "base.en" => WhisperAlignmentHeadsPreset.BaseEn,
        "base" => WhisperAlignmentHeadsPreset.Base,
        "small.en" => WhisperAlignmentHeadsPreset.SmallEn,
        "small" => WhisperAlignmentHeadsPreset.Small,
        _ => WhisperAlignmentHeadsPreset.None,
    };

    /// <summary>Creates the one serialized factory. GPU is always off.</summary>
    public static WhisperFactory CreateFactory(string modelPath, WhisperAlignmentHeadsPreset? dtwPreset)
    {
        // Checked before touching the loader options, so a failed check never reaches native
        // loading.
        var problem = Problem;
        if (problem != null)
        {
            throw new NotSupportedException(problem);
        }
        // Only the CPU runtime is admitted.
        LibraryLoader.RuntimeOptions.RuntimeLibraryOrder = [RuntimeLibrary.Cpu];

        try
        {
            var options = new WhisperFactoryOptions { UseGpu = false };
            // DTW is attempted only for a checkpoint that has a preset; an incompatible model comes
            // back with approximated timestamps instead of a failed transcription.
            if (dtwPreset is { } preset and not WhisperAlignmentHeadsPreset.None)
            {
                options.UseDtwTimeStamps = true;
                options.HeadsPreset = preset;
            }

            return WhisperFactory.FromPath(modelPath, options);
        }
        catch (Exception error) when (error is not OperationCanceledException and not NotSupportedException)
        {
            throw new InvalidOperationException($"The speech engine could not load the model: {error.Message}", error);
        }
    }

    /// <summary>
    /// Returns the first problem found, or null when the C++ runtime loads and every pinned file
    /// exists and matches its hash. Runs once through VerificationError, so the result holds for
    /// the rest of the process.
    /// </summary>
    private static string? Verify()
    {
        foreach (var name in VisualCppRuntime)
        {
            // A failed TryLoad here means the engine DLLs could not resolve their C++ dependencies
            // later, so it is reported up front with an install hint.
            if (!NativeLibrary.TryLoad(name, typeof(WhisperNativeRuntime).Assembly,
                    DllImportSearchPath.System32 | DllImportSearchPath.ApplicationDirectory, out _))
            {
                return $"Automatic captions need the Microsoft Visual C++ 2015-2022 x64 runtime ({name} is missing). Install it from Microsoft, or reinstall GaldaVio Pro.";
            }
        }

        foreach (var (name, hash) in PinnedFiles)
        {
            var path = Path.Combine(Directory, name);
            if (!File.Exists(path))
            {
                return $"The speech engine is missing from this installation ({name}). Reinstall GaldaVio Pro to use automatic captions.";
            }

            // The file is hashed in full on first use; comparison ignores case because ToHexString
            // returns uppercase.
            using var stream = File.OpenRead(path);
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(hash, StringComparison.OrdinalIgnoreCase))
            {
                return $"The speech engine file {name} does not match the reviewed build, so it was not loaded. Reinstall GaldaVio Pro.";
            }
        }

        return null;
    }

    private static readonly (string Name, string Hash)[] PinnedFiles =
    [
        ("whisper.dll", "CBF76B398336C057457692595CDF1CAB7011C97DC22216D7DE56A5256F3FCB35"),
        ("ggml-whisper.dll", "102C4F62B20E68C512AB638966FEF28BE2F03D04B2D8F625551C213AE5DC0E92"),
        ("ggml-base-whisper.dll", "49DB5887B550FEB27F06043B101A833CF8633DA5BD8D8922DC898EACCD2D17BB"),
        ("ggml-cpu-whisper.dll", "E520B5D988E63A238E63B2398CF05B7811AD9D64C30D297A6BA0924AB4100097"),
    ];

    /// <summary>
    /// ExecutionAndPublication makes concurrent callers share one verification pass instead of
    /// hashing the files twice.
    /// </summary>
    private static readonly Lazy<string?> VerificationError = new(Verify, LazyThreadSafetyMode.ExecutionAndPublication);

    private static readonly string[] VisualCppRuntime = ["VCRUNTIME140.dll", "VCRUNTIME140_1.dll", "MSVCP140.dll", "VCOMP140.DLL"];
}
