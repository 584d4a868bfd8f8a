// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Resource called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("2cd90691-12e2-11dc-9fed-001143a055f9")]
public unsafe class ID2D1Resource : ComObject
{
    public ID2D1Resource(IntPtr nativePtr) : base(nativePtr) { }

    public ID2D1Factory Factory
    {
        get
        {
            IntPtr factory;
            ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, void>)this[3])(NativePointer, &factory);
            return new ID2D1Factory(factory);
        }
    }
}
