// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory1 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("30572f99-dac6-41db-a16e-0486307e606a")]
public unsafe class IDWriteFactory1 : IDWriteFactory
{
    public IDWriteFactory1(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFactory1?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFactory1(nativePtr);
}
