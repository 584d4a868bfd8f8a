// Stands in for the unserved Vortice.Direct3D12 package: ID3D12GraphicsCommandList called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("5b160d0f-ac1b-4185-8ba8-b3ae42a5a455")]
public unsafe class ID3D12GraphicsCommandList : ComObject
{
    public ID3D12GraphicsCommandList(IntPtr nativePtr) : base(nativePtr) { }

    private const uint AllSubresources = 0xffffffff;

    public void Close() => ((delegate* unmanaged[Stdcall]<IntPtr, int>)this[9])(NativePointer).Check();

    /// <summary>Resets the list for recording; <paramref name="initialState"/> is an ID3D12PipelineState or null.</summary>
    public void Reset(ID3D12CommandAllocator allocator, ComObject? initialState)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, int>)this[10])(NativePointer, allocator.Ptr(), initialState.Ptr()).Check();
    }

    /// <summary>
    /// Always passes a null source box, so the whole source subresource is copied. Vortice also
    /// accepts an optional source box.
    /// </summary>
    public void CopyTextureRegion(TextureCopyLocation destination, uint destinationX, uint destinationY, uint destinationZ, TextureCopyLocation source)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, TextureCopyLocation*, uint, uint, uint, TextureCopyLocation*, void*, void>)this[16])(
            NativePointer, &destination, destinationX, destinationY, destinationZ, &source, null);
    }

    public void CopyResource(ID3D12Resource destination, ID3D12Resource source)
    {
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, void>)this[17])(NativePointer, destination.Ptr(), source.Ptr());
    }

    /// <summary>Records one transition barrier over all subresources.</summary>
    public void ResourceBarrierTransition(ID3D12Resource resource, ResourceStates stateBefore, ResourceStates stateAfter)
    {
        var barrier = new ResourceTransitionBarrier
        {
            Resource = resource.NativePointer,
            Subresource = AllSubresources,
            StateBefore = stateBefore,
            StateAfter = stateAfter,
        };
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, ResourceTransitionBarrier*, void>)this[26])(NativePointer, 1, &barrier);
    }
}
