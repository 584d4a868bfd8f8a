using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>
/// DirectShow filter (strmif.h): a camera source bound from its moniker, the sample grabber and
/// the null renderer are all handed around as this interface. The slots follow IPersist and
/// IMediaFilter, then the filter's own methods.
/// </summary>
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("56A86895-0AD4-11CE-B03A-0020AF0BA770")]
internal interface IBaseFilter
{
    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetClassID(out Guid classId);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Stop();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Pause();

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int Run(long start);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetState(int timeoutMilliseconds, out int state);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int SetSyncSource(IntPtr clock);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int GetSyncSource(out IntPtr clock);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int EnumPins(out IntPtr pins);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int FindPin([MarshalAs(UnmanagedType.LPWStr)] string id, out IntPtr pin);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int QueryFilterInfo(IntPtr info);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int JoinFilterGraph(IntPtr graph, [MarshalAs(UnmanagedType.LPWStr)] string? name);

    [MethodImpl(MethodImplOptions.PreserveSig)]
    int QueryVendorInfo(out IntPtr vendorInfo);
}
