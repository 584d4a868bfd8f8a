// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Image called through its COM vtable (d2d1.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct2D1;

[Guid("65019f75-8da2-497c-b32c-dfa34e48ede6")]
public unsafe class ID2D1Image : ID2D1Resource
{
    public ID2D1Image(IntPtr nativePtr) : base(nativePtr) { }
}
