// Stands in for the unserved Vortice.WIC package: IWICBitmapLock called through its COM vtable (windowscodecs.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using VorticeStubs;

namespace Vortice.WIC;

[Guid("00000123-a8f2-4877-ba0a-fd2b6645fb94")]
public unsafe class IWICBitmapLock : ComObject
{
    public IWICBitmapLock(IntPtr nativePtr) : base(nativePtr) { }

    public uint Stride
    {
        get
        {
            uint stride;
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[4])(NativePointer, &stride).Check();
            return stride;
        }
    }

    public DataRectangle Data
    {
        get
        {
            uint size;
            byte* data;
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, byte**, int>)this[5])(NativePointer, &size, &data).Check();
            return new DataRectangle((IntPtr)data, Stride);
        }
    }
}
