// Stands in for the unserved Vortice.Direct3D12 package: ID3D12CommandAllocator called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("6102dee4-af59-4b09-b999-b44d73f09b24")]
public unsafe class ID3D12CommandAllocator : ComObject
{
    public ID3D12CommandAllocator(IntPtr nativePtr) : base(nativePtr) { }

    public void Reset() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[8])(NativePointer).Check();
}
