/*
 * Finds an optional native VP9-with-alpha encoder library beside the executable, checks its
 * SHA-256 against a pinned value, then loads it and binds six C exports to unmanaged function
 * pointers. Availability is the entry point: the first call runs TryLoad under a lock and caches
 * the result, so later calls only return the stored reason, or null when loading worked. The
 * function pointers stay unbound until a load succeeds, so code that uses them needs Availability
 * to have returned null first.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GaldaVio.Windows;

/// <summary>
/// The optional VP9-with-alpha WebM encoder. One flat C surface, reached over raw function pointers:
/// exports are resolved through <c>NativeLibrary</c>, lazily and once.
///
/// Without the file, every caller degrades to "encoder unavailable". The shim is loaded by FULL PATH
/// from the application folder and SHA-256-verified first.
/// </summary>
internal static unsafe partial class LibvpxShim
{
    public const string FileName = "galdavio_vpx.dll";

    /// <summary>
    /// Compared without regard to case against the upper-case hex that Convert.ToHexString makes
    /// from the digest of the whole file.
    /// </summary>
    public const string ExpectedSha256 = "D3405EC50C6554BCD47BC585838E50B78E4CE159F217FE3AF3FB6238BAF74DDC";

    /// <summary>
    /// Guards _attempted and _failure so that concurrent first callers cannot load the library
    /// twice.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _attempted;
    private static string? _failure;

    // Bound once, never rebound.
    private static delegate* unmanaged[Cdecl]<int, int, int, int, int, int, int, int, nint*, int> _create;
    private static delegate* unmanaged[Cdecl]<nint, byte*, int, long, int> _encode;
    private static delegate* unmanaged[Cdecl]<nint, int, byte*, int, int*, int*, long*, int> _nextPacket;
    private static delegate* unmanaged[Cdecl]<nint, byte*> _lastError;
    private static delegate* unmanaged[Cdecl]<nint, void> _destroy;
    private static delegate* unmanaged[Cdecl]<byte*> _version;

    /// <summary>Null when the encoder is usable; a reason otherwise.</summary>
    public static string? Availability()
    {
        // _attempted is set before TryLoad runs, so the load is tried at most once per process and
        // a failure is never retried; every later call returns the cached value.
        lock (Gate)
        {
            if (!_attempted)
            {
                _attempted = true;
                _failure = TryLoad();
            }

            return _failure;
        }
    }

    private static string? TryLoad()
    {
        // The full path under AppContext.BaseDirectory is used so that NativeLibrary.Load does not
        // search other directories for a file of the same name.
        var path = Path.Combine(AppContext.BaseDirectory, FileName);
        if (!File.Exists(path))
        {
            return "Transparent WebM encoder unavailable: galdavio_vpx.dll is missing from the application folder.";
        }

        try
        {
            using (var stream = File.OpenRead(path))
            {
                // The file is hashed through a stream that is closed before the load, so the bytes
                // that were checked come from the same path that is loaded next.
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    return "Transparent WebM encoder unavailable: galdavio_vpx.dll does not match the pinned build (SHA-256 mismatch).";
                }
            }

            // Loading only happens after the hash matches. A missing export makes GetExport throw,
            // and the catch below turns that into a reason string, so a partial binding is
            // reported as unavailable.
            var module = NativeLibrary.Load(path);
            _create = (delegate* unmanaged[Cdecl]<int, int, int, int, int, int, int, int, nint*, int>)
                NativeLibrary.GetExport(module, "sa_vpx_create");
            _encode = (delegate* unmanaged[Cdecl]<nint, byte*, int, long, int>)
                NativeLibrary.GetExport(module, "sa_vpx_encode");
            _nextPacket = (delegate* unmanaged[Cdecl]<nint, int, byte*, int, int*, int*, long*, int>)
                NativeLibrary.GetExport(module, "sa_vpx_next_packet");
            _lastError = (delegate* unmanaged[Cdecl]<nint, byte*>)
                NativeLibrary.GetExport(module, "sa_vpx_last_error");
            _destroy = (delegate* unmanaged[Cdecl]<nint, void>)
                NativeLibrary.GetExport(module, "sa_vpx_destroy");
            _version = (delegate* unmanaged[Cdecl]<byte*>)
                NativeLibrary.GetExport(module, "sa_vpx_version");
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or BadImageFormatException or EntryPointNotFoundException or DllNotFoundException)
        {
            // Only I/O, access, bad-image and missing-entry-point or missing-DLL failures are
            // turned into a reason; any other exception leaves this method.
            return $"Transparent WebM encoder unavailable: {exception.Message}";
        }
    }
}
