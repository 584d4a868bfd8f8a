// Stands in for the unserved Vortice.Direct3D12 package: ID3D12Device called through its COM vtable (d3d12.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.Direct3D12;

[Guid("189819f1-1db6-4b57-be54-1821339b85f7")]
public unsafe class ID3D12Device : ComObject
{
    public ID3D12Device(IntPtr nativePtr) : base(nativePtr) { }

    public ID3D12CommandQueue CreateCommandQueue(CommandQueueDescription description)
    {
        Guid iid = typeof(ID3D12CommandQueue).GUID;
        IntPtr queue;
        ((delegate* unmanaged[Stdcall]<IntPtr, CommandQueueDescription*, Guid*, IntPtr*, int>)this[8])(NativePointer, &description, &iid, &queue).Check();
        return new ID3D12CommandQueue(queue);
    }

    public ID3D12CommandAllocator CreateCommandAllocator(CommandListType type)
    {
        Guid iid = typeof(ID3D12CommandAllocator).GUID;
        IntPtr allocator;
        ((delegate* unmanaged[Stdcall]<IntPtr, CommandListType, Guid*, IntPtr*, int>)this[9])(NativePointer, type, &iid, &allocator).Check();
        return new ID3D12CommandAllocator(allocator);
    }

    /// <summary>Creates a command list in the recording state; <paramref name="initialState"/> is an ID3D12PipelineState or null.</summary>
    public T CreateCommandList<T>(uint nodeMask, CommandListType type, ID3D12CommandAllocator commandAllocator, ComObject? initialState) where T : ComObject
    {
        Guid iid = typeof(T).GUID;
        IntPtr list;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, CommandListType, IntPtr, IntPtr, Guid*, IntPtr*, int>)this[12])(
            NativePointer, nodeMask, type, commandAllocator.Ptr(), initialState.Ptr(), &iid, &list).Check();
        return MarshallingHelpers.FromPointer<T>(list)!;
    }

    /// <summary>
    /// Takes only a heap type and builds HeapProperties with node masks of 1. It always passes a
    /// null optimized clear value, where Vortice takes HeapProperties and an optional ClearValue.
    /// </summary>
    public ID3D12Resource CreateCommittedResource(HeapType heapType, HeapFlags heapFlags, ResourceDescription description, ResourceStates initialState)
    {
        var heap = new HeapProperties(heapType);
        Guid iid = typeof(ID3D12Resource).GUID;
        IntPtr resource;
        ((delegate* unmanaged[Stdcall]<IntPtr, HeapProperties*, HeapFlags, ResourceDescription*, ResourceStates, void*, Guid*, IntPtr*, int>)this[27])(
            NativePointer, &heap, heapFlags, &description, initialState, null, &iid, &resource).Check();
        return new ID3D12Resource(resource);
    }

    public ID3D12Fence CreateFence(ulong initialValue, FenceFlags flags = FenceFlags.None)
    {
        Guid iid = typeof(ID3D12Fence).GUID;
        IntPtr fence;
        ((delegate* unmanaged[Stdcall]<IntPtr, ulong, FenceFlags, Guid*, IntPtr*, int>)this[36])(NativePointer, initialValue, flags, &iid, &fence).Check();
        return new ID3D12Fence(fence);
    }

    public void GetCopyableFootprints(ResourceDescription description, uint firstSubresource, uint numSubresources, ulong baseOffset,
        PlacedSubresourceFootPrint[] layouts, uint[] numRows, ulong[] rowSizesInBytes, out ulong totalBytes)
    {
        ulong total;
        fixed (PlacedSubresourceFootPrint* layoutPointer = layouts)
        fixed (uint* rowPointer = numRows)
        fixed (ulong* sizePointer = rowSizesInBytes)
        {
            ((delegate* unmanaged[Stdcall]<IntPtr, ResourceDescription*, uint, uint, ulong, PlacedSubresourceFootPrint*, uint*, ulong*, ulong*, void>)this[38])(
                NativePointer, &description, firstSubresource, numSubresources, baseOffset, layoutPointer, rowPointer, sizePointer, &total);
        }
        totalBytes = total;
    }

    /// <summary>The adapter's LUID packed as a 64-bit value (high part above the low part).</summary>
    public long AdapterLuid
    {
        // Returns the LUID packed into a long instead of Vortice's Luid struct. The high part is
        // shifted up 32 bits; for example, high 1 and low 5 give 4294967301.
        get
        {
            Luid luid;
            ((delegate* unmanaged[Stdcall]<IntPtr, Luid*, Luid*>)this[43])(NativePointer, &luid);
            return ((long)luid.HighPart << 32) | luid.LowPart;
        }
    }
}
