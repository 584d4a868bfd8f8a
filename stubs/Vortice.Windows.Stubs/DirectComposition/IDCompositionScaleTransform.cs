// Stands in for the unserved Vortice.DirectComposition package: IDCompositionScaleTransform called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("71fde914-40ef-45ef-bd51-68b037c339f9")]
public unsafe class IDCompositionScaleTransform : IDCompositionTransform
{
    public IDCompositionScaleTransform(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionScaleTransform?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionScaleTransform(nativePtr);
}
