// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontFile called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("739d886a-cef5-47dc-8769-1a8b41bebbb0")]
public unsafe class IDWriteFontFile : ComObject
{
    public IDWriteFontFile(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFontFile?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFontFile(nativePtr);
}
