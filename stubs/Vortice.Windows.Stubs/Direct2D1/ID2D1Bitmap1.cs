// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Bitmap1 called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("a898a84c-3873-4588-b08b-ebbf978df041")]
public unsafe class ID2D1Bitmap1 : ID2D1Bitmap
{
    public ID2D1Bitmap1(IntPtr nativePtr) : base(nativePtr) { }

    public BitmapOptions Options => ((delegate* unmanaged[Stdcall]<IntPtr, BitmapOptions>)this[12])(NativePointer);
}
