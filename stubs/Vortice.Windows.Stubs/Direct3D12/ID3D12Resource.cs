// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Resource called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("696442be-a72e-4059-bc79-5b5c98040fad")]
public unsafe class ID3D12Resource : ComObject
{
    public ID3D12Resource(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Maps the subresource for the CPU; the whole resource may be read.</summary>
    public T* Map<T>(uint subresource) where T : unmanaged
    {
        void* data;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, void*, void**, int>)this[8])(NativePointer, subresource, null, &data).Check();
        return (T*)data;
    }

    public void Unmap(uint subresource) => ((delegate* unmanaged[Stdcall]<IntPtr, uint, void*, void>)this[9])(NativePointer, subresource, null);
}
