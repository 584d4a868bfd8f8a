// Stands in for the unserved Vortice.DirectComposition package: IDCompositionEffectGroup called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("a7929a74-e6b2-4bd6-8b95-4040119ca34d")]
public unsafe class IDCompositionEffectGroup : IDCompositionEffect
{
    public IDCompositionEffectGroup(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionEffectGroup?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionEffectGroup(nativePtr);
}
