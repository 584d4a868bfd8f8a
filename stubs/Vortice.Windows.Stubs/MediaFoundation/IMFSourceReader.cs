// Stands in for the unserved Vortice.MediaFoundation package: IMFSourceReader called through its COM vtable (mfreadwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

/// <summary>
/// Lacks GetStreamSelection, Flush and GetServiceForStream, which Vortice's IMFSourceReader
/// exposes.
/// </summary>
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
public unsafe class IMFSourceReader : ComObject
{
    public IMFSourceReader(IntPtr nativePtr) : base(nativePtr) { }

    public void SetStreamSelection(int streamIndex, bool selected)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, int, int>)this[4])(NativePointer, unchecked((uint)streamIndex), selected ? 1 : 0).Check();
    }

    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex)
    {
        IntPtr mediaType;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, IntPtr*, int>)this[5])(NativePointer, unchecked((uint)streamIndex), (uint)mediaTypeIndex, &mediaType).Check();
        return new IMFMediaType(mediaType);
    }

    public IMFMediaType GetCurrentMediaType(int streamIndex)
    {
        IntPtr mediaType;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr*, int>)this[6])(NativePointer, unchecked((uint)streamIndex), &mediaType).Check();
        return new IMFMediaType(mediaType);
    }

    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint*, IntPtr, int>)this[7])(NativePointer, unchecked((uint)streamIndex), null, mediaType.Ptr()).Check();
    }

    /// <summary>Seeks to <paramref name="position"/> in 100-ns units (GUID_NULL format, VT_I8).</summary>
    public void SetCurrentPosition(long position)
    {
        Guid format = Guid.Empty;
        PropVariantInt64 value = new() { VariantType = 20, Value = position };
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, PropVariantInt64*, int>)this[8])(NativePointer, &format, &value).Check();
    }

    /// <summary>Reads the next sample; null when the reader delivers none (end of stream, a gap or a tick).</summary>
    public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        uint actual, flags;
        long time;
        IntPtr sample;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint*, uint*, long*, IntPtr*, int>)this[9])(
            NativePointer, unchecked((uint)streamIndex), (uint)controlFlags, &actual, &flags, &time, &sample).Check();
        actualStreamIndex = (int)actual;
        streamFlags = (SourceReaderFlag)flags;
        timestamp = time;
        return sample == IntPtr.Zero ? null : new IMFSample(sample);
    }

    /// <summary>Reads an attribute of the media source or of a stream and converts it to <typeparamref name="T"/>.</summary>
    public T GetPresentationAttribute<T>(int streamIndex, MediaAttributeKey<T> key)
    {
        Guid guid = key.Guid;
        SharpGen.Runtime.Win32.Variant value;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, Guid*, SharpGen.Runtime.Win32.Variant*, int>)this[12])(NativePointer, unchecked((uint)streamIndex), &guid, &value).Check();
        try
        {
            object? stored = value.Value;
            return stored is T typed ? typed : (T)Convert.ChangeType(stored!, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
        }
        finally
        {
            PropVariantClear(&value);
        }
    }

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int PropVariantClear(SharpGen.Runtime.Win32.Variant* value);

    [StructLayout(LayoutKind.Sequential)]
    private struct PropVariantInt64
    {
        public ushort VariantType;
        public ushort Reserved1;
        public ushort Reserved2;
        public ushort Reserved3;
        public long Value;
        public long Padding;
    }
}
