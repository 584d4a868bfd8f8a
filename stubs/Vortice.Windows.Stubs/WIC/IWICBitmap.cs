// Stands in for the unserved Vortice.WIC package: IWICBitmap called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("00000121-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmap : IWICBitmapSource
{
    public IWICBitmap(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Locks the whole bitmap (a null WICRect).</summary>
    public IWICBitmapLock Lock(BitmapLockFlags flags)
    {
        IntPtr bitmapLock;
        ((delegate* unmanaged[Stdcall]<IntPtr, void*, BitmapLockFlags, IntPtr*, int>)this[8])(NativePointer, null, flags, &bitmapLock).Check();
        return new IWICBitmapLock(bitmapLock);
    }
}
