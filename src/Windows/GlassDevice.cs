/*
 * Creates, on first use, one process-wide Direct3D 11 device with the compute shaders, sampler and
 * buffers for the glass passes. It returns null instead when capture is unsupported, the device or
 * feature level falls short, or the environment variable turns it off. Callers read Current and
 * hold Gate while using the device and context. GlassPaneData is a per-pane parameter block
 * compared byte by byte, and GlassFeedDirt gathers invalidated rectangles between Take calls to
 * say whether a region must be redrawn.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GaldaVio.Windows;

/// <summary>The long-lived D3D device and compute resources used by the live glass effect.</summary>
internal static class GlassDevice
{
    /// <summary>
    /// Only the exact value "0" disables the path; an unset or any other value leaves it on.
    /// </summary>
    private static readonly bool Disabled = string.Equals(
        System.Environment.GetEnvironmentVariable("GALDAVIO_GLASS_GPU"),
        "0",
        System.StringComparison.Ordinal);

    /// <summary>
    /// Lazy runs Create at most once and caches a null result too, so a failed setup is not retried
    /// for the life of the process.
    /// </summary>
    private static readonly Lazy<Resources?> Shared = new(Create);

    /// <summary>The process-wide direct Glass device, or null when the GPU/API path is unavailable.</summary>
    public static Resources? Current => Disabled ? null : Shared.Value;

    /// <summary>
    /// Reading this triggers device creation unless the path is disabled.
    /// </summary>
    public static bool Available => Current is not null;

    /// <summary>Lock for using the shared device and its context.</summary>
    public static readonly object Gate = new();

    private static Resources? Create()
    {
        Vortice.Direct3D11.ID3D11Device? device = null;
        try
        {
            // The WinRT device built below is needed, so without capture support there is nothing
            // to build.
            if (!global::Windows.Graphics.Capture.GraphicsCaptureSession.IsSupported()) return null;
            device = RecordingCinematicGpuAccumulator.CreatePreferredDevice();
            // A device below feature level 11_0 is released here, because ownership has not yet
            // passed to Resources.
            if (device == null || device.FeatureLevel < Vortice.Direct3D.FeatureLevel.Level_11_0) { device?.Dispose(); return null; }

            // Multithread protection makes the shared immediate context serialize calls coming
            // from different threads.
            using (var multithread = device.QueryInterface<Vortice.Direct3D11.ID3D11Multithread>())
                multithread.SetMultithreadProtected(true);

            using var dxgi = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
            var winrt = GraphicsCaptureAdapter.CreateWinRtDevice(dxgi);
            // This 16-byte buffer is exposed as four raw 32-bit words through ChangedView, and
            // ChangedReadback is a same-size staging copy the CPU can read.
            var changed = device.CreateBuffer(16, Vortice.Direct3D11.BindFlags.UnorderedAccess,
                Vortice.Direct3D11.ResourceUsage.Default, 0,
                Vortice.Direct3D11.ResourceOptionFlags.BufferAllowRawViews, 0);
            var resources = new Resources(
                device,
                device.ImmediateContext,
                winrt,
                CreateComputeShader(device, LoadBytecode("AeroGlassGpu.Extract.cso")),
                CreateComputeShader(device, LoadBytecode("AeroGlassGpu.Down.cso")),
                CreateComputeShader(device, LoadBytecode("AeroGlassGpu.Up.cso")),
                CreateComputeShader(device, LoadBytecode("AeroGlassGpu.Compose.cso")),
                device.CreateSamplerState(new Vortice.Direct3D11.SamplerDescription(
                    Vortice.Direct3D11.Filter.MinMagMipLinear,
                    Vortice.Direct3D11.TextureAddressMode.Clamp,
                    Vortice.Direct3D11.TextureAddressMode.Clamp,
                    Vortice.Direct3D11.TextureAddressMode.Clamp,
                    0,
                    1,
                    Vortice.Direct3D11.ComparisonFunction.Never,
                    float.MinValue,
                    float.MaxValue)),
                device.CreateBuffer(
                    (uint)Marshal.SizeOf<GlassParams>(),
                    Vortice.Direct3D11.BindFlags.ConstantBuffer,
                    Vortice.Direct3D11.ResourceUsage.Default,
                    Vortice.Direct3D11.CpuAccessFlags.None,
                    Vortice.Direct3D11.ResourceOptionFlags.None,
                    0),
                changed,
                device.CreateUnorderedAccessView(changed, new Vortice.Direct3D11.UnorderedAccessViewDescription(
                    changed, Vortice.DXGI.Format.R32_Typeless, 0,
                    4,
                    Vortice.Direct3D11.BufferUnorderedAccessViewFlags.Raw)),
                device.CreateBuffer(16, Vortice.Direct3D11.BindFlags.None,
                    Vortice.Direct3D11.ResourceUsage.Staging,
                    Vortice.Direct3D11.CpuAccessFlags.Read, 0, 0));
            // Clearing the local hands ownership of the device to Resources, so the catch block no
            // longer disposes it.
            device = null;
            return resources;
        }
        catch (System.Exception x) when (x is not System.OutOfMemoryException)
        {
            // Out-of-memory errors propagate, while any other setup failure is logged and turns
            // the glass path off.
            System.Diagnostics.Trace.WriteLine("Live glass unavailable: " + x.Message);
            device?.Dispose();
            return null;
        }
    }

    /// <summary>The GPU objects shared by the glass compute passes.</summary>
    internal sealed record Resources(
        Vortice.Direct3D11.ID3D11Device Device,
        Vortice.Direct3D11.ID3D11DeviceContext Context,
        global::Windows.Graphics.DirectX.Direct3D11.IDirect3DDevice WinRtDevice,
        Vortice.Direct3D11.ID3D11ComputeShader Extract,
        Vortice.Direct3D11.ID3D11ComputeShader Down,
        Vortice.Direct3D11.ID3D11ComputeShader Up,
        Vortice.Direct3D11.ID3D11ComputeShader Compose,
        Vortice.Direct3D11.ID3D11SamplerState Clamp,
        Vortice.Direct3D11.ID3D11Buffer Params,
        Vortice.Direct3D11.ID3D11Buffer Changed,
        Vortice.Direct3D11.ID3D11UnorderedAccessView ChangedView,
        Vortice.Direct3D11.ID3D11Buffer ChangedReadback);

    /// <summary>
    /// Pinning the array keeps the pointer valid for the length of the native call.
    /// </summary>
    private static unsafe Vortice.Direct3D11.ID3D11ComputeShader CreateComputeShader(
        Vortice.Direct3D11.ID3D11Device device, byte[] bytecode)
    {
        fixed (byte* value = bytecode)
            return device.CreateComputeShader(value, (uint)bytecode.Length, null);
    }

    private static byte[] LoadBytecode(string suffix)
    {
        var assembly = typeof(GlassDevice).Assembly;
        // Matching on the suffix ignores whatever prefix the manifest name carries.
        // SingleOrDefault also throws if two names end with the same suffix.
        var name = assembly.GetManifestResourceNames().SingleOrDefault(candidate =>
            candidate.EndsWith(suffix, System.StringComparison.Ordinal))
            ?? throw new System.InvalidOperationException("The embedded glass shader " + suffix + " was not found.");
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new System.InvalidOperationException("The embedded glass shader " + suffix + " could not be opened.");
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}

/// <summary>Blittable per-pane glass parameters; equality compares the raw bytes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct GlassPaneData : System.IEquatable<GlassPaneData>
{
    public float X, Y, Width, Height;
    public float TintR, TintG, TintB, TintA;
    public float Radius, Edge, Bend, Disperse, Rim, Shadow, ShadowSize;
    public float Limit, Lift, Reserved0, Reserved1, Reserved2;
    public float ClipL, ClipT, ClipR, ClipB;

    /// <summary>
    /// All 24 floats, 96 bytes including the reserved ones, are compared bitwise. So 0.0 and -0.0
    /// differ, and identical NaN bit patterns count as equal.
    /// </summary>
    public readonly bool Equals(GlassPaneData other) =>
        System.MemoryExtensions.SequenceEqual(
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(new System.ReadOnlySpan<GlassPaneData>(in this)),
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(new System.ReadOnlySpan<GlassPaneData>(in other)));
    public override readonly bool Equals(object? obj) => obj is GlassPaneData other && Equals(other);
    /// <summary>
    /// Hashing only a subset of the fields still agrees with Equals, because bytewise-equal values
    /// give equal hashes for those fields.
    /// </summary>
    public override readonly int GetHashCode() =>
        System.HashCode.Combine(X, Y, Width, Height, Radius, TintA);
}

/// <summary>Collects invalidated areas until the next Take.</summary>
internal sealed class GlassFeedDirt
{
    private readonly object _gate = new();
    /// <summary>
    /// Starting as true makes the first Take report a change.
    /// </summary>
    private bool _all = true;
    private System.Drawing.Rectangle _area;

    public void MarkAll() { lock (_gate) _all = true; }

    /// <summary>
    /// An empty accumulated area is replaced outright. Otherwise the bounding union grows, so
    /// (0,0,10,10) then (20,20,5,5) yields (0,0,25,25).
    /// </summary>
    public void Mark(System.Drawing.Rectangle area)
    {
        lock (_gate)
            _area = _area.IsEmpty ? area : System.Drawing.Rectangle.Union(_area, area);
    }

    /// <summary>
    /// Both flags are cleared whatever the result, so dirt outside region is dropped. For example,
    /// area (0,0,25,25) against region (30,0,10,10) returns false and forgets the area.
    /// </summary>
    public bool Take(System.Drawing.Rectangle region)
    {
        lock (_gate)
        {
            bool changed = _all || (!_area.IsEmpty && _area.IntersectsWith(region));
            _all = false;
            _area = System.Drawing.Rectangle.Empty;
            return changed;
        }
    }
}
