// Stands in for the unserved Vortice.DirectComposition package: IDCompositionSurface called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("bb8a4953-2c99-4f5a-96f5-4819027fa3ac")]
public unsafe class IDCompositionSurface : ComObject
{
    public IDCompositionSurface(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionSurface?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionSurface(nativePtr);
}
