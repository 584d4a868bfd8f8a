// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontSet called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("53585141-d9f8-4095-8321-d73cf6bd116b")]
public unsafe class IDWriteFontSet : ComObject
{
    public IDWriteFontSet(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFontSet?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFontSet(nativePtr);
}
