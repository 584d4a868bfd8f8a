// Stands in for the unserved Vortice.DirectComposition package: IDCompositionTransform called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("fd55faa7-37e0-4c20-95d2-9be45bc33f55")]
public unsafe class IDCompositionTransform : IDCompositionEffect
{
    public IDCompositionTransform(IntPtr nativePtr) : base(nativePtr) { }
}
