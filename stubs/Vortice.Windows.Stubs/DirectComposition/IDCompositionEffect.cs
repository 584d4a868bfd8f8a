// Stands in for the unserved Vortice.DirectComposition package: IDCompositionEffect called through its COM vtable (dcomp.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.DirectComposition;

[Guid("ec81b08f-bfcb-4e8d-b193-a915587999e8")]
public unsafe class IDCompositionEffect : ComObject
{
    public IDCompositionEffect(IntPtr nativePtr) : base(nativePtr) { }
}
