// Stands in for the unserved Vortice.DirectWrite package: IDWriteFontCollection1 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("53585141-d9f8-4095-8321-d73cf6bd116c")]
public unsafe class IDWriteFontCollection1 : IDWriteFontCollection
{
    public IDWriteFontCollection1(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFontCollection1?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFontCollection1(nativePtr);
}
