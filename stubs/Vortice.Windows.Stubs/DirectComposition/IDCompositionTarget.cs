// Stands in for the unserved Vortice.DirectComposition package: IDCompositionTarget called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectComposition;

[Guid("eacdd04c-117e-4e17-88f4-d1b12b0e3d89")]
public unsafe class IDCompositionTarget : ComObject
{
    public IDCompositionTarget(IntPtr nativePtr) : base(nativePtr) { }

    public Result SetRoot(IDCompositionVisual? visual) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[3])(NativePointer, visual.Ptr());
}
