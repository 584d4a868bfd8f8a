// Stands in for the unserved Vortice.MediaFoundation package: the flat Media Foundation functions
// from mfplat.dll and mfreadwrite.dll.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>MF_VERSION: MF_SDK_VERSION 2 and MF_API_VERSION 0x70 (mfapi.h).</summary>
    public const int Version = 0x00020070;

    private const int StartupFull = 0;
    private const int StartupLite = 1;

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFStartup")]
    private static extern int MFStartupNative(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFShutdown")]
    private static extern int MFShutdownNative();

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateMediaType")]
    private static extern int MFCreateMediaTypeNative(out IntPtr mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateAttributes")]
    private static extern int MFCreateAttributesNative(out IntPtr attributes, uint initialSize);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateDXGIDeviceManager")]
    private static extern int MFCreateDXGIDeviceManagerNative(out uint resetToken, out IntPtr manager);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateMemoryBuffer")]
    private static extern int MFCreateMemoryBufferNative(uint maxLength, out IntPtr buffer);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateSample")]
    private static extern int MFCreateSampleNative(out IntPtr sample);

    [DllImport("mfplat.dll", ExactSpelling = true, EntryPoint = "MFCreateVideoSampleAllocatorEx")]
    private static extern int MFCreateVideoSampleAllocatorExNative(in Guid riid, out IntPtr allocator);

    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "MFCreateSourceReaderFromURL")]
    private static extern int MFCreateSourceReaderFromURLNative(string url, IntPtr attributes, out IntPtr reader);

    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode, EntryPoint = "MFCreateSinkWriterFromURL")]
    private static extern int MFCreateSinkWriterFromURLNative(string url, IntPtr byteStream, IntPtr attributes, out IntPtr writer);

    /// <summary>Starts Media Foundation; <paramref name="fullStartup"/> false is MFSTARTUP_LITE (no sockets).</summary>
    public static Result MFStartup(bool fullStartup = false) => MFStartupNative(Version, fullStartup ? StartupFull : StartupLite);

    public static Result MFShutdown() => MFShutdownNative();

    public static IMFMediaType MFCreateMediaType()
    {
        MFCreateMediaTypeNative(out IntPtr mediaType).Check();
        return new IMFMediaType(mediaType);
    }

    public static IMFAttributes MFCreateAttributes(uint initialSize)
    {
        MFCreateAttributesNative(out IntPtr attributes, initialSize).Check();
        return new IMFAttributes(attributes);
    }

    /// <summary>Creates the manager; it keeps the reset token that ResetDevice needs.</summary>
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager()
    {
        MFCreateDXGIDeviceManagerNative(out uint resetToken, out IntPtr manager).Check();
        return new IMFDXGIDeviceManager(manager) { ResetToken = resetToken };
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        MFCreateMemoryBufferNative((uint)maxLength, out IntPtr buffer).Check();
        return new IMFMediaBuffer(buffer);
    }

    public static IMFSample MFCreateSample()
    {
        MFCreateSampleNative(out IntPtr sample).Check();
        return new IMFSample(sample);
    }

    /// <summary>Returns the allocator pointer for the interface <paramref name="riid"/> names.</summary>
    public static IntPtr MFCreateVideoSampleAllocatorEx(Guid riid)
    {
        MFCreateVideoSampleAllocatorExNative(riid, out IntPtr allocator).Check();
        return allocator;
    }

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes = null)
    {
        MFCreateSourceReaderFromURLNative(url, attributes.Ptr(), out IntPtr reader).Check();
        return new IMFSourceReader(reader);
    }

    /// <summary><paramref name="byteStream"/> is an IMFByteStream or null to write the file at <paramref name="url"/>.</summary>
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, ComObject? byteStream, IMFAttributes? attributes)
    {
        MFCreateSinkWriterFromURLNative(url, byteStream.Ptr(), attributes.Ptr(), out IntPtr writer).Check();
        return new IMFSinkWriter(writer);
    }
}
