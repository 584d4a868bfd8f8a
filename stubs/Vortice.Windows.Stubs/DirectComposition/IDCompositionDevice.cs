// Stands in for the unserved Vortice.DirectComposition package: IDCompositionDevice called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("c37ea93a-e7aa-450d-b16f-9746cb0407f3")]
public unsafe class IDCompositionDevice : ComObject
{
    public IDCompositionDevice(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator IDCompositionDevice?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new IDCompositionDevice(nativePtr);
}
