// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Pageable called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("63ee58fb-1268-4835-86da-f008ce62f0d6")]
public unsafe class ID3D12Pageable : ID3D12DeviceChild
{
    public ID3D12Pageable(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12Pageable?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12Pageable(nativePtr);
}
