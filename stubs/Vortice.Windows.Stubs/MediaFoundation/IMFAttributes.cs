// Stands in for the unserved Vortice.MediaFoundation package: IMFAttributes called through its COM vtable (mfplat.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

/// <summary>
/// Only the getters and setters the callers use; Vortice's IMFAttributes also covers item counts,
/// enumeration, comparison and deletion.
/// </summary>
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    public uint GetUInt32(MediaAttributeKey key) => GetUInt32(key.Guid);

    public uint GetUInt32(Guid key)
    {
        uint value;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint*, int>)this[7])(NativePointer, &key, &value).Check();
        return value;
    }

    public ulong GetUInt64(MediaAttributeKey key) => GetUInt64(key.Guid);

    public ulong GetUInt64(Guid key)
    {
        ulong value;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong*, int>)this[8])(NativePointer, &key, &value).Check();
        return value;
    }

    public Guid GetGUID(MediaAttributeKey key) => GetGUID(key.Guid);

    public Guid GetGUID(Guid key)
    {
        Guid value;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[10])(NativePointer, &key, &value).Check();
        return value;
    }

    public string GetString(MediaAttributeKey key) => GetString(key.Guid);

    /// <summary>Reads a string attribute (GetAllocatedString, freed with CoTaskMemFree).</summary>
    public string GetString(Guid key)
    {
        char* text;
        uint length;
        ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, char**, uint*, int>)this[13])(NativePointer, &key, &text, &length).Check();
        try
        {
            return new string(text, 0, (int)length);
        }
        finally
        {
            Marshal.FreeCoTaskMem((IntPtr)text);
        }
    }

    public void Set<T>(MediaAttributeKey<T> key, T value) => SetValue(key.Guid, value);

    public void Set(Guid key, uint value) => SetUInt32(key, value);

    /// <summary>Stores a value with the setter that fits its type (UINT32, UINT64, GUID, double, string, blob or IUnknown).</summary>
    private void SetValue<T>(Guid key, T value)
    {
        switch (value)
        {
            case uint number: SetUInt32(key, number); break;
            case int number: SetUInt32(key, unchecked((uint)number)); break;
            case bool flag: SetUInt32(key, flag ? 1u : 0u); break;
            case Enum enumeration: SetUInt32(key, unchecked((uint)Convert.ToInt64(enumeration))); break;
            case ulong number: ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)this[22])(NativePointer, &key, number).Check(); break;
            case long number: ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)this[22])(NativePointer, &key, unchecked((ulong)number)).Check(); break;
            case double number: ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, double, int>)this[23])(NativePointer, &key, number).Check(); break;
            case Guid guid: ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[24])(NativePointer, &key, &guid).Check(); break;
            case string text:
                fixed (char* pointer = text)
                {
                    ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, char*, int>)this[25])(NativePointer, &key, pointer).Check();
                }
                break;
            case byte[] blob: SetBlob(key, blob); break;
            case ComObject unknown: ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr, int>)this[27])(NativePointer, &key, unknown.NativePointer).Check(); break;
            default: throw new ArgumentException($"Type {typeof(T)} cannot be stored as a Media Foundation attribute.", nameof(value));
        }
    }

    private void SetUInt32(Guid key, uint value) => ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)this[21])(NativePointer, &key, value).Check();

    public void SetBlob(MediaAttributeKey key, byte[] data) => SetBlob(key.Guid, data);

    public void SetBlob(Guid key, byte[] data)
    {
        fixed (byte* pointer = data)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, byte*, uint, int>)this[26])(NativePointer, &key, pointer, (uint)data.Length).Check();
        }
    }
}
