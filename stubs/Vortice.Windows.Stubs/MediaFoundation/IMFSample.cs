// Stands in for the unserved Vortice.MediaFoundation package: IMFSample called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>
    /// Set-only in this stub; Vortice's SampleTime can also be read.
    /// </summary>
    public long SampleTime
    {
        set => ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[36])(NativePointer, value).Check();
    }

    public long SampleDuration
    {
        get
        {
            long duration;
            ((delegate* unmanaged[Stdcall]<IntPtr, long*, int>)this[37])(NativePointer, &duration).Check();
            return duration;
        }
        set => ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[38])(NativePointer, value).Check();
    }

    public IMFMediaBuffer GetBufferByIndex(int index)
    {
        IntPtr buffer;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[40])(NativePointer, (uint)index, &buffer).Check();
        return new IMFMediaBuffer(buffer);
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        IntPtr buffer;
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[41])(NativePointer, &buffer).Check();
        return new IMFMediaBuffer(buffer);
    }

    public void AddBuffer(IMFMediaBuffer buffer) => ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[42])(NativePointer, buffer.Ptr()).Check();

    public int TotalLength
    {
        get
        {
            uint length;
            ((delegate* unmanaged[Stdcall]<IntPtr, uint*, int>)this[45])(NativePointer, &length).Check();
            return (int)length;
        }
    }
}
