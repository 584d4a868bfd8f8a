// Stands in for the unserved Vortice.DirectComposition package: IDCompositionAnimation called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("cbfd91d9-51b2-45e4-b3de-d19ccfb863c5")]
public unsafe class IDCompositionAnimation : ComObject
{
    public IDCompositionAnimation(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionAnimation?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionAnimation(nativePtr);
}
