// Stands in for the unserved Vortice.DirectWrite package: IDWriteFactory4 called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectWrite;

[Guid("4b0b5bd3-0797-4549-8ac5-fe915cc53856")]
public unsafe class IDWriteFactory4 : IDWriteFactory3
{
    public IDWriteFactory4(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDWriteFactory4?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDWriteFactory4(nativePtr);
}
