// Stands in for the unserved Vortice.DirectComposition package: IDCompositionVisual called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("4d93059d-097b-4651-9a60-f0f25116e2f3")]
public unsafe class IDCompositionVisual : ComObject
{
    public IDCompositionVisual(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionVisual?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionVisual(nativePtr);
}
