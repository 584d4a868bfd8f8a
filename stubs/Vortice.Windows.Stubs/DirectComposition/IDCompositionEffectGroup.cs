// Stands in for the unserved Vortice.DirectComposition package: IDCompositionEffectGroup called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("a7929a74-e6b2-4bd6-8b95-4040119ca34d")]
public unsafe class IDCompositionEffectGroup : IDCompositionEffect
{
    public IDCompositionEffectGroup(IntPtr nativePtr) : base(nativePtr) { }

    public Result SetOpacity(IDCompositionAnimation animation) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[3])(NativePointer, animation.Ptr());

    public Result SetOpacity(float opacity) => ((delegate* unmanaged[Stdcall]<IntPtr, float, int>)this[4])(NativePointer, opacity);
}
