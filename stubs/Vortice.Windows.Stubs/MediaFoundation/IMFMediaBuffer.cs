// Stands in for the unserved Vortice.MediaFoundation package: IMFMediaBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        byte* data;
        uint max, current;
        ((delegate* unmanaged[Stdcall]<IntPtr, byte**, uint*, uint*, int>)this[3])(NativePointer, &data, &max, &current).Check();
        buffer = (IntPtr)data;
        maxLength = (int)max;
        currentLength = (int)current;
    }

    public void Unlock() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer).Check();

    /// <summary>
    /// Set-only in this stub; Vortice's CurrentLength can also be read.
    /// </summary>
    public int CurrentLength
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)this[6])(NativePointer, (uint)value).Check();
    }
}
