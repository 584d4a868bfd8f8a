// Stands in for the unserved Vortice.Direct2D1 package: ID2D1Bitmap called through its COM vtable (d2d1.dll).
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.Mathematics;
using VorticeStubs;

namespace Vortice.Direct2D1;

[Guid("a2296057-ea42-4099-983b-539fb6505426")]
public unsafe class ID2D1Bitmap : ID2D1Image
{
    public ID2D1Bitmap(IntPtr nativePtr) : base(nativePtr) { }

    public SizeI PixelSize
    {
        get
        {
            SizeI size;
            ((delegate* unmanaged[Stdcall]<IntPtr, SizeI*, SizeI*>)this[5])(NativePointer, &size);
            return size;
        }
    }

    public Result CopyFromBitmap(Int2 destPoint, ID2D1Bitmap bitmap, RawRect srcRect)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, Int2*, IntPtr, RawRect*, int>)this[8])(NativePointer, &destPoint, bitmap.Ptr(), &srcRect);
    }

    public Result CopyFromMemory(IntPtr data, uint pitch)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, RawRect*, void*, uint, int>)this[10])(NativePointer, null, (void*)data, pitch);
    }

    public Result CopyFromMemory(RawRect destinationRect, IntPtr data, uint pitch)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, RawRect*, void*, uint, int>)this[10])(NativePointer, &destinationRect, (void*)data, pitch);
    }

    public Result CopyFromMemory<T>(RawRect destinationRect, T[] data, uint pitch) where T : unmanaged
    {
        fixed (T* pointer = data) return CopyFromMemory(destinationRect, (IntPtr)pointer, pitch);
    }
}
