using Vortice.Direct3D11;

namespace GaldaVio.Windows;

internal sealed partial class RecordingPreviewSourceMotionGpu
{
    /// <summary>Creates a source-motion pass from the embedded bytecode whose name ends in <paramref name="name"/>.</summary>
    internal static unsafe ID3D11ComputeShader LoadShader(ID3D11Device device, string name)
    {
        var bytecode = EmbeddedShader.Load(typeof(RecordingPreviewSourceMotionGpu), name);
        fixed (byte* data = bytecode)
        {
            return device.CreateComputeShader(data, (uint)bytecode.Length, null);
        }
    }
}
