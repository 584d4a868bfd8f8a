// Stands in for the unserved Vortice.Direct3D12 package: the D3D12 structures the callers pass
// (layouts from d3d12.h).
using System.Runtime.InteropServices;
using Vortice.DXGI;

namespace Vortice.Direct3D12;

[StructLayout(LayoutKind.Sequential)]
public struct CommandQueueDescription
{
    public CommandListType Type;
    /// <summary>
    /// Held as a raw int rather than the CommandQueuePriority enum Vortice uses; the constructor
    /// casts the enum into it.
    /// </summary>
    public int Priority;
    public CommandQueueFlags Flags;
    public uint NodeMask;

    public CommandQueueDescription(CommandListType type, CommandQueuePriority priority = CommandQueuePriority.Normal, CommandQueueFlags flags = CommandQueueFlags.None, uint nodeMask = 0)
    {
        Type = type;
        Priority = (int)priority;
        Flags = flags;
        NodeMask = nodeMask;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct HeapProperties
{
    public HeapType Type;
    /// <summary>
    /// The CPU page property and memory pool preference are plain ints here, where Vortice uses
    /// enums. The constructor leaves both at 0, the unknown value in d3d12.h.
    /// </summary>
    public int CPUPageProperty;
    public int MemoryPoolPreference;
    public uint CreationNodeMask;
    public uint VisibleNodeMask;

    public HeapProperties(HeapType type)
    {
        Type = type;
        CPUPageProperty = 0;
        MemoryPoolPreference = 0;
        CreationNodeMask = 1;
        VisibleNodeMask = 1;
    }
}

[StructLayout(LayoutKind.Sequential)]
public struct ResourceDescription
{
    public ResourceDimension Dimension;
    public ulong Alignment;
    public ulong Width;
    public uint Height;
    public ushort DepthOrArraySize;
    public ushort MipLevels;
    public Format Format;
    public SampleDescription SampleDescription;
    public TextureLayout Layout;
    public ResourceFlags Flags;

    public static ResourceDescription Buffer(ulong sizeInBytes, ResourceFlags flags = ResourceFlags.None, ulong alignment = 0) => new()
    {
        Dimension = ResourceDimension.Buffer,
        Alignment = alignment,
        Width = sizeInBytes,
        Height = 1,
        DepthOrArraySize = 1,
        MipLevels = 1,
        Format = Format.Unknown,
        SampleDescription = new SampleDescription(1, 0),
        Layout = TextureLayout.RowMajor,
        Flags = flags,
    };

    public static ResourceDescription Texture2D(Format format, uint width, uint height, ushort arraySize = 1, ushort mipLevels = 0,
        uint sampleCount = 1, uint sampleQuality = 0, ResourceFlags flags = ResourceFlags.None, TextureLayout layout = TextureLayout.Unknown,
        ulong alignment = 0) => new()
    {
        Dimension = ResourceDimension.Texture2D,
        Alignment = alignment,
        Width = width,
        Height = height,
        DepthOrArraySize = arraySize,
        MipLevels = mipLevels,
        Format = format,
        SampleDescription = new SampleDescription(sampleCount, sampleQuality),
        Layout = layout,
        Flags = flags,
    };
}

[StructLayout(LayoutKind.Sequential)]
public struct SubresourceFootPrint
{
    public Format Format;
    public uint Width;
    public uint Height;
    public uint Depth;
    public uint RowPitch;
}

[StructLayout(LayoutKind.Sequential)]
public struct PlacedSubresourceFootPrint
{
    public ulong Offset;
    public SubresourceFootPrint Footprint;
}

/// <summary>D3D12_TEXTURE_COPY_LOCATION; holds the resource's pointer, not a reference to it.</summary>
[StructLayout(LayoutKind.Explicit)]
public struct TextureCopyLocation
{
    [FieldOffset(0)] public IntPtr Resource;
    [FieldOffset(8)] public TextureCopyType Type;
    [FieldOffset(16)] public PlacedSubresourceFootPrint PlacedFootprint;
    [FieldOffset(16)] public uint SubresourceIndex;

    public TextureCopyLocation(ID3D12Resource resource, uint subresourceIndex = 0) : this()
    {
        Resource = resource.NativePointer;
        Type = TextureCopyType.SubresourceIndex;
        SubresourceIndex = subresourceIndex;
    }

    public TextureCopyLocation(ID3D12Resource resource, PlacedSubresourceFootPrint placedFootprint) : this()
    {
        Resource = resource.NativePointer;
        Type = TextureCopyType.PlacedFootprint;
        PlacedFootprint = placedFootprint;
    }
}

/// <summary>D3D12_RESOURCE_BARRIER holding a transition (the largest member of its union).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ResourceTransitionBarrier
{
    public int Type;
    public int Flags;
    public IntPtr Resource;
    public uint Subresource;
    public ResourceStates StateBefore;
    public ResourceStates StateAfter;
}
