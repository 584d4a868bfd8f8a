// Stands in for the unserved Vortice.MediaFoundation package: IMF2DBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

/// <summary>
/// No IsContiguousFormat or ContiguousCopyTo/From here, unlike Vortice's IMF2DBuffer.
/// </summary>
[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public unsafe class IMF2DBuffer : ComObject
{
    public IMF2DBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public void Lock2D(out IntPtr scanline0, out int pitch)
    {
        byte* line;
        int stride;
        ((delegate* unmanaged[Stdcall]<IntPtr, byte**, int*, int>)this[3])(NativePointer, &line, &stride).Check();
        scanline0 = (IntPtr)line;
        pitch = stride;
    }

    public void Unlock2D() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer).Check();

    public int ContiguousLength
    {
        get
        {
            uint length;
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[7])(NativePointer, &length).Check();
            return (int)length;
        }
    }
}
