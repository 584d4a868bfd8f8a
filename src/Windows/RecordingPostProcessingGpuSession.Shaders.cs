using System.IO;
using Vortice.Direct3D11;

namespace GaldaVio.Windows;

internal sealed partial class RecordingPostProcessingGpuSession
{
    /// <summary>
    /// Creates one filter pass from its embedded bytecode, the resource whose name ends in
    /// RecordingPostProcessingGpu.{entry}.cso; a missing resource throws, which sends the caller
    /// to the CPU filters.
    /// </summary>
    private unsafe ID3D11ComputeShader LoadShader(string entry)
    {
        var bytecode = EmbeddedShader.Load(typeof(RecordingPostProcessingGpuSession), "RecordingPostProcessingGpu." + entry + ".cso");
        fixed (byte* data = bytecode)
        {
            return _device!.CreateComputeShader(data, (uint)bytecode.Length, null);
        }
    }
}
