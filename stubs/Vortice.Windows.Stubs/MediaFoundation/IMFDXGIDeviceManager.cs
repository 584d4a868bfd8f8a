// Stands in for the unserved Vortice.MediaFoundation package: IMFDXGIDeviceManager called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("eb533d5d-2db6-40f8-97a9-494692014f07")]
public unsafe class IMFDXGIDeviceManager : ComObject
{
    public IMFDXGIDeviceManager(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>The token MFCreateDXGIDeviceManager returned with this manager.</summary>
    public uint ResetToken { get; internal set; }

    public Result ResetDevice(ComObject device)
    {
        return ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint, int>)this[7])(NativePointer, device.NativePointer, ResetToken);
    }
}
