// Stands in for the unserved Vortice.MediaFoundation package: IMFTransform called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    public IMFAttributes Attributes
    {
        get
        {
            IntPtr attributes;
            ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[8])(NativePointer, &attributes).Check();
            return new IMFAttributes(attributes);
        }
    }
}
