// Stands in for the unserved Vortice.Direct3D12 package: ID3D12DeviceChild called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.Direct3D12;

[Guid("905db94b-a00c-4140-9df5-2b64ca9ea357")]
public unsafe class ID3D12DeviceChild : ID3D12Object
{
    public ID3D12DeviceChild(IntPtr nativePtr) : base(nativePtr) { }

    public static explicit operator ID3D12DeviceChild?(IntPtr nativePtr) => nativePtr == IntPtr.Zero ? null : new ID3D12DeviceChild(nativePtr);
}
