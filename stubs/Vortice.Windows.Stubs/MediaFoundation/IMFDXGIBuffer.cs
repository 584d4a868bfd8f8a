// Stands in for the unserved Vortice.MediaFoundation package: IMFDXGIBuffer called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("e7174cfa-1c9e-48b1-8866-626226bfc258")]
public unsafe class IMFDXGIBuffer : ComObject
{
    public IMFDXGIBuffer(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Returns an owned reference to the buffer's resource as the interface <paramref name="riid"/>.</summary>
    public IntPtr GetResource(Guid riid)
    {
        IntPtr resource;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, int>)this[3])(NativePointer, &riid, &resource).Check();
        return resource;
    }

    public uint SubresourceIndex
    {
        get
        {
            uint index;
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[4])(NativePointer, &index).Check();
            return index;
        }
    }
}
