using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GaldaVio.Windows;

/// <summary>
/// A structured GPU buffer of the post-processing filters with a shader view for reading and an
/// unordered-access view for writing, so one pass's output can be the next pass's input.
/// </summary>
internal sealed class RecordingFilterGpuBuffer : IDisposable
{
    private RecordingFilterGpuBuffer(ID3D11Buffer buffer, ID3D11ShaderResourceView view, ID3D11UnorderedAccessView output, long byteCount)
    {
        Buffer = buffer;
        View = view;
        Output = output;
        ByteCount = byteCount;
    }

    public ID3D11Buffer Buffer { get; }

    public ID3D11ShaderResourceView View { get; }

    public ID3D11UnorderedAccessView Output { get; }

    public long ByteCount { get; }

    public static RecordingFilterGpuBuffer Create(ID3D11Device device, int count, int elementSize)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(elementSize);
        var byteCount = checked(count * elementSize);
        ID3D11Buffer? buffer = null;
        ID3D11ShaderResourceView? view = null;
        try
        {
            buffer = device.CreateBuffer(new BufferDescription(
                (uint)byteCount,
                BindFlags.ShaderResource | BindFlags.UnorderedAccess,
                ResourceUsage.Default,
                CpuAccessFlags.None,
                ResourceOptionFlags.BufferStructured,
                (uint)elementSize));
            view = device.CreateShaderResourceView(buffer, new ShaderResourceViewDescription
            {
                Format = Format.Unknown,
                ViewDimension = ShaderResourceViewDimension.Buffer,
                Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)count },
            });
            var output = device.CreateUnorderedAccessView(buffer, new UnorderedAccessViewDescription
            {
                Format = Format.Unknown,
                ViewDimension = UnorderedAccessViewDimension.Buffer,
                Buffer = new BufferUnorderedAccessView { FirstElement = 0, NumElements = (uint)count },
            });
            return new RecordingFilterGpuBuffer(buffer, view, output, byteCount);
        }
        catch
        {
            view?.Dispose();
            buffer?.Dispose();
            throw;
        }
    }

    /// <summary>Writes <paramref name="data"/> from the buffer's start; it must fit.</summary>
    public unsafe void Upload<T>(ID3D11DeviceContext context, ReadOnlySpan<T> data) where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(context);
        var bytes = (long)data.Length * sizeof(T);
        if (bytes > ByteCount) throw new ArgumentException("The data does not fit the GPU filter buffer.", nameof(data));
        if (bytes == 0) return;
        fixed (T* pointer = data)
        {
            // Structured buffers take whole-buffer updates only, so a shorter upload still writes
            // from the start and leaves the rest.
            context.UpdateSubresource(Buffer, 0, null, (nint)pointer, (uint)bytes, 0);
        }
    }

    public void Dispose()
    {
        Output.Dispose();
        View.Dispose();
        Buffer.Dispose();
    }
}
