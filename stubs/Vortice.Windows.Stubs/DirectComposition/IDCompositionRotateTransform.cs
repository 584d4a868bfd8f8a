// Stands in for the unserved Vortice.DirectComposition package: IDCompositionRotateTransform called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("641ed83c-ae96-46c5-90dc-32774cc5c6d5")]
public unsafe class IDCompositionRotateTransform : IDCompositionTransform
{
    public IDCompositionRotateTransform(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionRotateTransform?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionRotateTransform(nativePtr);
}
