// Stands in for the unserved Vortice packages (Direct2D1, DirectWrite, WIC, MediaFoundation,
// DirectComposition, Direct3D12): the shared checks their COM vtable calls use.
using SharpGen.Runtime;

namespace VorticeStubs;

internal static class Native
{
    /// <summary>Throws SharpGenException for a failed HRESULT, as the served Vortice bindings do.</summary>
    public static void Check(this int hr)
    {
        if (hr < 0) ((Result)hr).CheckError();
    }

    public static IntPtr Ptr(this CppObject? value) => value?.NativePointer ?? IntPtr.Zero;
}
