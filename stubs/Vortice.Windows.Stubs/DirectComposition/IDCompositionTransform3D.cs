// Stands in for the unserved Vortice.DirectComposition package: IDCompositionTransform3D called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("71185722-246b-41f2-aad1-0443f7f4bfc2")]
public unsafe class IDCompositionTransform3D : IDCompositionEffect
{
    public IDCompositionTransform3D(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionTransform3D?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionTransform3D(nativePtr);
}
