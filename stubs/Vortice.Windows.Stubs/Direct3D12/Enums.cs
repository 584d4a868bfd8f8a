// Stands in for the unserved Vortice.Direct3D12 package: the D3D12 enumerations the callers use
// (values from d3d12.h; ResourceStates comes with the served Vortice.DirectX).
namespace Vortice.Direct3D12;

/// <summary>
/// Only some D3D12 members are declared; for example, the video command list types and several heap
/// and resource flags of d3d12.h have no value here.
/// </summary>
public enum CommandListType { Direct = 0, Bundle = 1, Compute = 2, Copy = 3 }

public enum CommandQueuePriority { Normal = 0, High = 100, GlobalRealtime = 10000 }

[Flags]
public enum CommandQueueFlags { None = 0, DisableGpuTimeout = 1 }

public enum HeapType { Default = 1, Upload = 2, Readback = 3, Custom = 4 }

[Flags]
public enum HeapFlags { None = 0, Shared = 0x1, DenyBuffers = 0x4, AllowDisplay = 0x8, SharedCrossAdapter = 0x20 }

public enum ResourceDimension { Unknown = 0, Buffer = 1, Texture1D = 2, Texture2D = 3, Texture3D = 4 }

public enum TextureLayout { Unknown = 0, RowMajor = 1, UndefinedSwizzle64KB = 2, StandardSwizzle64KB = 3 }

[Flags]
public enum ResourceFlags
{
    None = 0, AllowRenderTarget = 0x1, AllowDepthStencil = 0x2, AllowUnorderedAccess = 0x4, DenyShaderResource = 0x8,
    AllowCrossAdapter = 0x10, AllowSimultaneousAccess = 0x20
}

[Flags]
public enum FenceFlags { None = 0, Shared = 0x1, SharedCrossAdapter = 0x2 }

public enum TextureCopyType { SubresourceIndex = 0, PlacedFootprint = 1 }
