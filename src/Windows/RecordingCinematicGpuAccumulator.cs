/*
 * Blends up to sixteen same-sized BGRA frames into one frame on a Direct3D 11 device using one of
 * two embedded compute shaders, then copies the result into a caller's byte array. TryCreate
 * builds the device, both shaders, their constant buffers and a sampler once. Each accumulate call
 * validates its inputs, sizes the output and staging textures, uploads sources into per-slot
 * textures, fills a constant buffer, dispatches and reads back. Source textures are keyed by the
 * slot and generation of a handle from CreateSourceHandle, so a frame already uploaded under the
 * same generation is not sent again. A Direct3D failure during an accumulate call marks the
 * session faulted, and later calls fail until a new instance is created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using GaldaVio.Core;
using GaldaVio.Imaging;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Format = Vortice.DXGI.Format;
using SharpGen.Runtime;

namespace GaldaVio.Windows;

/// <summary>
/// GPU-only precise accumulator for Cinematic exports. The compute shader is
/// precompiled offline; no IR compiler is installed or invoked while exporting.
/// Weighted identity frames and explicit camera sample plans share one session.
/// </summary>
internal sealed partial class RecordingCinematicGpuAccumulator : IDisposable
{
    /// <summary>
    /// Caps source frames per call. It sizes the per-slot texture, view and generation arrays, the
    /// number of shader resource slots bound on dispatch, and the sixteen weights in
    /// BlendConstants.
    /// </summary>
    private const int MaximumFrames = 16;
    /// <summary>
    /// Caps sample-plan items; CameraBlendConstants reserves four floats per sample in each of its
    /// two fixed arrays.
    /// </summary>
    private const int MaximumSamples = 64;
    /// <summary>
    /// Embedded resource names are matched by this ending only, so any prefix before it is
    /// accepted.
    /// </summary>
    private const string ShaderResourceSuffix = ".ThirdParty.RecordingCinematicGpu.RecordingCinematicWeightedBlend.cso";
    private const string CameraShaderResourceSuffix = ".ThirdParty.RecordingCinematicGpu.RecordingCinematicCameraBlend.cso";
    /// <summary>
    /// Requested in this order, so 11.1 is used where the driver offers it and 11.0 otherwise.
    /// </summary>
    private static readonly FeatureLevel[] DeviceFeatureLevels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0];
    /// <summary>
    /// Loaded on first use and shared by every instance. With this mode a load failure is cached
    /// and rethrown on each later access, so TryCreate keeps reporting the same invalid-operation
    /// reason.
    /// </summary>
    private static readonly Lazy<byte[]> ShaderBytecode = new(
        () => LoadShaderBytecode(ShaderResourceSuffix),
        LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<byte[]> CameraShaderBytecode = new(
        () => LoadShaderBytecode(CameraShaderResourceSuffix),
        LazyThreadSafetyMode.ExecutionAndPublication);
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly ID3D11ComputeShader _shader;
    private readonly ID3D11ComputeShader _cameraShader;
    private readonly ID3D11Buffer _constantBuffer;
    private readonly ID3D11Buffer _cameraConstantBuffer;
    private readonly ID3D11SamplerState _linearClampSampler;
    private ID3D11Texture2D? _outputTexture;
    private ID3D11UnorderedAccessView? _outputView;
    /// <summary>
    /// Indexed by handle slot, not by position in a call's frame list. Textures are created lazily
    /// at the current output size and released together with the output when the size changes.
    /// </summary>
    private readonly ID3D11Texture2D?[] _sourceTextures = new ID3D11Texture2D?[MaximumFrames];
    private readonly ID3D11ShaderResourceView?[] _sourceViews = new ID3D11ShaderResourceView?[MaximumFrames];
    /// <summary>
    /// Generation last uploaded into each slot. A value of 0 forces the next upload, because handle
    /// generations are always positive.
    /// </summary>
    private readonly long[] _sourceGenerations = new long[MaximumFrames];
    /// <summary>
    /// Views for the current call, indexed by shader slot. They are cleared at the start of each
    /// call so no view from an earlier call stays bound in an unused slot.
    /// </summary>
    private readonly ID3D11ShaderResourceView?[] _boundSourceViews = new ID3D11ShaderResourceView?[MaximumFrames];
    /// <summary>
    /// Never filled, so binding it unbinds all sixteen shader resource slots after a dispatch.
    /// </summary>
    private readonly ID3D11ShaderResourceView?[] _emptySourceViews = new ID3D11ShaderResourceView?[MaximumFrames];
    private ID3D11Texture2D? _stagingTexture;
    private int _width;
    private int _height;
    /// <summary>
    /// Set when an accumulate call catches a COM, SharpGen or invalid-operation exception. Once
    /// set, both accumulate methods return "cinematic-gpu-session-faulted" without touching the
    /// device.
    /// </summary>
    private bool _faulted;
    private bool _disposed;

    private RecordingCinematicGpuAccumulator(
        ID3D11Device device,
        ID3D11ComputeShader shader,
        ID3D11ComputeShader cameraShader,
        ID3D11Buffer constantBuffer,
        ID3D11Buffer cameraConstantBuffer,
        ID3D11SamplerState linearClampSampler)
    {
        _device = device;
        // Every upload, dispatch and read-back runs on this immediate context, which Direct3D 11
        // does not make thread-safe, so calls on one instance must not overlap.
        _context = device.ImmediateContext;
        _shader = shader;
        _cameraShader = cameraShader;
        _constantBuffer = constantBuffer;
        _cameraConstantBuffer = cameraConstantBuffer;
        _linearClampSampler = linearClampSampler;
    }

    /// <summary>
    /// Returns false with a short reason instead of throwing for a missing device, a low feature
    /// level, and COM, SharpGen or invalid-operation failures. Other exception types still
    /// propagate after the device is released.
    /// </summary>
    public static bool TryCreate(out RecordingCinematicGpuAccumulator? accumulator, out string? failureReason)
    {
        accumulator = null;
        failureReason = null;
        ID3D11Device? device = null;
        try
        {
            device = CreatePreferredDevice();
            if (device is null)
            {
                failureReason = "cinematic-gpu-device-create-failed";
                return false;
            }

            // Rejects any device below feature level 11.0, the lowest level in
            // DeviceFeatureLevels.
            if ((int)device.FeatureLevel < (int)FeatureLevel.Level_11_0)
            {
                failureReason = "cinematic-gpu-feature-level-below-11";
                return false;
            }

            ID3D11ComputeShader? shader = null;
            ID3D11ComputeShader? cameraShader = null;
            ID3D11Buffer? constantBuffer = null;
            ID3D11Buffer? cameraConstantBuffer = null;
            ID3D11SamplerState? linearClampSampler = null;
            try
            {
                // Reading Value here triggers the embedded-resource load on the first TryCreate. A
                // missing or ambiguous resource surfaces as InvalidOperationException and is
                // mapped to the invalid-operation reason below.
                shader = CreateComputeShader(device, ShaderBytecode.Value);
                cameraShader = CreateComputeShader(device, CameraShaderBytecode.Value);
                // Sized from the managed struct layout. Both sizes are multiples of 16 bytes,
                // which Direct3D 11 requires for constant buffers: 80 for BlendConstants and 2064
                // for CameraBlendConstants.
                constantBuffer = device.CreateBuffer(
                    (uint)Marshal.SizeOf<BlendConstants>(),
                    BindFlags.ConstantBuffer,
                    ResourceUsage.Default,
                    CpuAccessFlags.None,
                    ResourceOptionFlags.None,
                    0);
                cameraConstantBuffer = device.CreateBuffer(
                    (uint)Marshal.SizeOf<CameraBlendConstants>(),
                    BindFlags.ConstantBuffer,
                    ResourceUsage.Default,
                    CpuAccessFlags.None,
                    ResourceOptionFlags.None,
                    0);
                // Bilinear filtering with clamped addressing, bound only for the camera shader.
                // The LOD range 0 to float.MaxValue leaves mip selection unrestricted, though
                // every texture here has a single level.
                linearClampSampler = device.CreateSamplerState(new SamplerDescription(
                    Filter.MinMagMipLinear,
                    TextureAddressMode.Clamp,
                    0.0f,
                    1,
                    ComparisonFunction.Never,
                    0.0f,
                    float.MaxValue));

                accumulator = new RecordingCinematicGpuAccumulator(
                    device,
                    shader,
                    cameraShader,
                    constantBuffer,
                    cameraConstantBuffer,
                    linearClampSampler);
                // Ownership of the device passes to the accumulator; clearing the local keeps the
                // finally block from disposing it.
                device = null;
                return true;
            }
            catch
            {
                // Disposes whatever was created before the failure, in reverse creation order,
                // then rethrows. The outer handlers then choose the reason, and the finally block
                // releases the device.
                linearClampSampler?.Dispose();
                cameraConstantBuffer?.Dispose();
                constantBuffer?.Dispose();
                cameraShader?.Dispose();
                shader?.Dispose();
                throw;
            }
        }
        catch (COMException exception)
        {
            // Prints the unsigned HResult as eight uppercase hex digits, so a negative HRESULT
            // appears in its usual 8xxxxxxx form.
            failureReason = $"cinematic-gpu-com:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (InvalidOperationException exception)
        {
            failureReason = $"cinematic-gpu-invalid-operation:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (SharpGenException exception)
        {
            failureReason = $"cinematic-gpu-sharpgen:{(uint)exception.HResult:X8}";
            return false;
        }
        finally
        {
            device?.Dispose();
        }
    }

    /// <summary>
    /// Prefers the adapter DXGI ranks highest for performance and falls back to the default
    /// hardware adapter when none qualifies. Returns null, rather than throwing, when the fallback
    /// creation reports failure.
    /// </summary>
    internal static ID3D11Device? CreatePreferredDevice()
    {
        ID3D11Device? highPerformanceDevice = null;
        try
        {
            highPerformanceDevice = TryCreateHighPerformanceDevice();
            if (highPerformanceDevice is not null)
            {
                ID3D11Device selected = highPerformanceDevice;
                // Cleared so the finally block, which disposes only a device still held here,
                // leaves the returned one alive.
                highPerformanceDevice = null;
                return selected;
            }

            // IntPtr.Zero selects the default adapter, using the same flags and feature levels as
            // the high-performance path.
            Result result = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                IntPtr.Zero,
                DriverType.Hardware,
                DeviceCreationFlags.BgraSupport,
                DeviceFeatureLevels,
                out ID3D11Device? fallbackDevice,
                out ID3D11DeviceContext? immediateContext);
            // Only the device is kept. The constructor reads the context back through the device's
            // ImmediateContext property, so this reference is released.
            immediateContext?.Dispose();

            if (result.Failure)
            {
                fallbackDevice?.Dispose();
                return null;
            }

            return fallbackDevice;
        }
        finally
        {
            highPerformanceDevice?.Dispose();
        }
    }

    /// <summary>
    /// Walks adapters in high-performance order and returns a device from the first hardware
    /// adapter that reaches feature level 11.0. Returns null when the DXGI 1.6 factory is
    /// unavailable, when enumeration ends or fails, or when a COM or SharpGen exception occurs.
    /// </summary>
    private static ID3D11Device? TryCreateHighPerformanceDevice()
    {
        try
        {
            using IDXGIFactory1 factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            using IDXGIFactory6? factory6 = factory.QueryInterfaceOrNull<IDXGIFactory6>();
            // EnumAdapterByGpuPreference exists only on IDXGIFactory6, so older DXGI runtimes take
            // the default-adapter fallback.
            if (factory6 is null)
            {
                return null;
            }

            for (uint adapterIndex = 0; ; adapterIndex++)
            {
                Result enumerationResult = factory6.EnumAdapterByGpuPreference(
                    adapterIndex,
                    GpuPreference.HighPerformance,
                    out IDXGIAdapter1? adapter);
                // Enumeration reports failure once the index passes the last adapter. This is the
                // loop's only exit other than returning a device or throwing.
                if (enumerationResult.Failure)
                {
                    adapter?.Dispose();
                    return null;
                }

                if (adapter is null)
                {
                    continue;
                }

                using (adapter)
                {
                    // Skips software adapters so a CPU rasterizer is never chosen ahead of the
                    // default hardware fallback.
                    if ((adapter.Description1.Flags & AdapterFlags.Software) != 0)
                    {
                        continue;
                    }

                    // Direct3D 11 requires DriverType.Unknown when an explicit adapter is passed;
                    // DriverType.Hardware would make creation fail.
                    Result createResult = Vortice.Direct3D11.D3D11.D3D11CreateDevice(
                        adapter,
                        DriverType.Unknown,
                        DeviceCreationFlags.BgraSupport,
                        DeviceFeatureLevels,
                        out ID3D11Device? device,
                        out ID3D11DeviceContext? immediateContext);
                    immediateContext?.Dispose();

                    if (createResult.Failure)
                    {
                        device?.Dispose();
                        continue;
                    }

                    if (device is null || (int)device.FeatureLevel < (int)FeatureLevel.Level_11_0)
                    {
                        device?.Dispose();
                        continue;
                    }

                    return device;
                }
            }
        }
        catch (COMException)
        {
            return null;
        }
        catch (SharpGenException)
        {
            return null;
        }
    }

    /// <summary>
    /// Blends the frames with per-frame weights using the weighted shader and writes the result
    /// into destinationBgra. Frame i is bound to shader slot i and its weight becomes Weight i,
    /// while its texture lives in the slot chosen by its handle.
    /// </summary>
    public bool TryAccumulateIdentity(
        IReadOnlyList<RecordingCinematicGpuWeightedFrame> frames,
        int width,
        int height,
        int stride,
        byte[] destinationBgra,
        out string? failureReason)
    {
        // Disposal is the one condition that throws; every other problem is returned as false with
        // a reason.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_faulted)
        {
            failureReason = "cinematic-gpu-session-faulted";
            return false;
        }

        failureReason = ValidateArguments(frames, width, height, stride, destinationBgra);
        if (failureReason is not null)
        {
            return false;
        }

        try
        {
            // Must run before UploadSource, which creates textures at _width and _height. A size
            // change here drops every cached source texture and generation, forcing re-upload.
            EnsureSizedResources(width, height);
            Array.Clear(_boundSourceViews);
            // Sixteen entries because BlendConstants copies exactly sixteen weights. The loop
            // below writes one per frame, so frames.Count must not exceed MaximumFrames.
            Span<float> weights = stackalloc float[MaximumFrames];

            for (int index = 0; index < frames.Count; index++)
            {
                var frame = frames[index];
                weights[index] = frame.Weight;
                UploadSource(frame.Source, frame.BgraPixels, stride);
                // Binding goes by list position while storage goes by handle slot. For example, a
                // frame at index 0 whose handle has generation 18 is stored in slot 1 but read by
                // the shader from slot 0.
                _boundSourceViews[index] = _sourceViews[frame.Source.Slot];
            }

            var constants = BlendConstants.Create(width, height, frames.Count, weights);
            _context.UpdateSubresource(ref constants, _constantBuffer);
            Dispatch(width, height);
            ReadBack(destinationBgra, width, height, stride);
            return true;
        }
        catch (COMException exception)
        {
            // Marks the session faulted so later calls fail fast instead of reusing its GPU
            // resources.
            _faulted = true;
            failureReason = $"cinematic-gpu-com:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (InvalidOperationException exception)
        {
            _faulted = true;
            failureReason = $"cinematic-gpu-invalid-operation:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (SharpGenException exception)
        {
            _faulted = true;
            failureReason = $"cinematic-gpu-sharpgen:{(uint)exception.HResult:X8}";
            return false;
        }
    }

    /// <summary>
    /// Renders a camera sample plan. Each item names a previous and a current source index, a
    /// weight for each, and a transform, and up to 64 items go to the camera shader in one constant
    /// buffer. Only sources that a positive weight refers to are uploaded and bound.
    /// </summary>
    public bool TryAccumulateSamplePlan(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles,
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int width,
        int height,
        int stride,
        byte[] destinationBgra,
        out string? failureReason)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_faulted)
        {
            failureReason = "cinematic-gpu-session-faulted";
            return false;
        }

        failureReason = ValidateSamplePlanArguments(
            sourceFrames,
            sourceHandles,
            samplePlan,
            width,
            height,
            stride,
            destinationBgra);
        if (failureReason is not null)
        {
            return false;
        }

        try
        {
            EnsureSizedResources(width, height);
            Array.Clear(_boundSourceViews);
            // Maps a source index to its compact shader slot, with -1 meaning no positive weight
            // refers to it. Sixteen entries cover every valid index, since the frame count is at
            // most MaximumFrames.
            Span<int> sourceSlots = stackalloc int[MaximumFrames];
            sourceSlots.Fill(-1);
            int activeSourceCount = AssignActiveSourceSlots(samplePlan, sourceSlots);

            for (int index = 0; index < sourceFrames.Count; index++)
            {
                int slot = sourceSlots[index];
                if (slot < 0)
                {
                    continue;
                }

                var sourceFrame = sourceFrames[index];
                var sourceHandle = sourceHandles[index];
                // Uses the frame's own stride, which validation has already required to equal the
                // stride argument.
                UploadSource(sourceHandle, sourceFrame.BgraPixels, sourceFrame.Stride);
                // The compact shader slot is on the left and the handle storage slot on the right.
                // They differ whenever a source is skipped or the plan uses frames out of order.
                _boundSourceViews[slot] = _sourceViews[sourceHandle.Slot];
            }

            var constants = CameraBlendConstants.Create(
                width,
                height,
                activeSourceCount,
                samplePlan,
                sourceSlots);
            _context.UpdateSubresource(ref constants, _cameraConstantBuffer);
            DispatchCamera(width, height);
            ReadBack(destinationBgra, width, height, stride);
            return true;
        }
        catch (COMException exception)
        {
            _faulted = true;
            failureReason = $"cinematic-gpu-com:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (InvalidOperationException exception)
        {
            _faulted = true;
            failureReason = $"cinematic-gpu-invalid-operation:{(uint)exception.HResult:X8}";
            return false;
        }
        catch (SharpGenException exception)
        {
            _faulted = true;
            failureReason = $"cinematic-gpu-sharpgen:{(uint)exception.HResult:X8}";
            return false;
        }
    }

    /// <summary>
    /// Numbers the referenced sources in order of first positive-weight use, checking the previous
    /// source before the current one in each item. For a plan [(previous 2 at 0.5, current 0 at
    /// 0.5), (previous 0 at 0, current 1 at 1)], source 2 gets slot 0, source 0 slot 1 and source 1
    /// slot 2, with a count of 3. An unreferenced source keeps -1.
    /// </summary>
    private static int AssignActiveSourceSlots(
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        Span<int> sourceSlots)
    {
        int activeSourceCount = 0;
        foreach (var sample in samplePlan)
        {
            // A zero weight does not claim a slot, so a source used only with weight 0 is neither
            // uploaded nor bound.
            if (sample.PreviousWeight > 0.0f && sourceSlots[sample.PreviousSourceIndex] < 0)
            {
                sourceSlots[sample.PreviousSourceIndex] = activeSourceCount++;
            }

            if (sample.CurrentWeight > 0.0f && sourceSlots[sample.CurrentSourceIndex] < 0)
            {
                sourceSlots[sample.CurrentSourceIndex] = activeSourceCount++;
            }
        }

        return activeSourceCount;
    }

    /// <summary>
    /// Null arguments throw; every other rule yields a reason string. Checks run from counts to
    /// dimensions to buffers, then each handle, frame and item, and the first failure is returned.
    /// </summary>
    private static string? ValidateSamplePlanArguments(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles,
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int width,
        int height,
        int stride,
        byte[] destinationBgra)
    {
        ArgumentNullException.ThrowIfNull(sourceFrames);
        ArgumentNullException.ThrowIfNull(sourceHandles);
        ArgumentNullException.ThrowIfNull(samplePlan);
        ArgumentNullException.ThrowIfNull(destinationBgra);

        if (sourceFrames.Count is < 1 or > MaximumFrames)
        {
            return "cinematic-gpu-frame-count";
        }

        if (sourceHandles.Count != sourceFrames.Count)
        {
            return "cinematic-gpu-source-handle-count";
        }

        if (samplePlan.Count is < 1 or > MaximumSamples)
        {
            return "cinematic-gpu-sample-count";
        }

        // width * 4L is computed as a long so a large width cannot overflow before it is compared
        // with stride. Each side is capped at 16384 pixels.
        if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || stride < width * 4L)
        {
            return "cinematic-gpu-dimensions";
        }

        // For 1920x1080 with stride 7680 this is 8,294,400 bytes. Lengths above int.MaxValue are
        // rejected, because ReadBack computes row offsets as checked ints.
        long requiredLength = checked((long)stride * height);
        if (requiredLength > int.MaxValue || destinationBgra.Length < requiredLength)
        {
            return "cinematic-gpu-destination-buffer";
        }

        // ?? stops at the first non-null reason, so handles are checked before frames and frames
        // before the plan.
        return ValidateSourceHandles(sourceHandles)
            ?? ValidateSourceFrames(sourceFrames, width, height, stride, requiredLength)
            ?? ValidateSamplePlan(samplePlan, sourceFrames.Count);
    }

    private static string? ValidateSourceHandles(IReadOnlyList<RecordingCinematicGpuSourceHandle> sourceHandles)
    {
        // Holds the generation first seen in each slot. A value of 0 means unclaimed, which is
        // unambiguous because valid generations are positive.
        Span<long> slotGenerations = stackalloc long[MaximumFrames];
        foreach (var handle in sourceHandles)
        {
            string? failureReason = ValidateSourceHandle(handle, slotGenerations);
            if (failureReason is not null)
            {
                return failureReason;
            }
        }

        return null;
    }

    /// <summary>
    /// Rejects a slot outside 0 to 15 or a non-positive generation. Also rejects two handles that
    /// share a slot with different generations, since both would need the same texture in one call;
    /// repeats of the same slot and generation pass. Generations 3 and 19 from CreateSourceHandle
    /// both map to slot 2 and conflict.
    /// </summary>
    private static string? ValidateSourceHandle(RecordingCinematicGpuSourceHandle sourceHandle, Span<long> slotGenerations)
    {
        int slot = sourceHandle.Slot;
        if (slot is < 0 or >= MaximumFrames || sourceHandle.Generation <= 0)
        {
            return "cinematic-gpu-source-handle";
        }

        ref long generation = ref slotGenerations[sourceHandle.Slot];
        if (generation != 0 && generation != sourceHandle.Generation)
        {
            return "cinematic-gpu-source-slot-conflict";
        }

        generation = sourceHandle.Generation;
        return null;
    }

    private static string? ValidateSourceFrames(
        IReadOnlyList<RecordingPreviewFrame> sourceFrames,
        int width,
        int height,
        int stride,
        long requiredLength)
    {
        foreach (var sourceFrame in sourceFrames)
        {
            // Every source must match the output size and stride exactly, because its texture is
            // created at the output size and uploaded with that row pitch.
            if (sourceFrame.Width != width || sourceFrame.Height != height || sourceFrame.Stride != stride)
            {
                return "cinematic-gpu-source-dimensions";
            }

            if (sourceFrame.BgraPixels is null || sourceFrame.BgraPixels.Length < requiredLength)
            {
                return "cinematic-gpu-source-buffer";
            }
        }

        return null;
    }

    /// <summary>
    /// Checks each item's indices, then its values. Weights are summed as doubles, and the plan
    /// fails unless the total is positive and finite, so at least one weight must be above zero.
    /// </summary>
    private static string? ValidateSamplePlan(
        IReadOnlyList<RecordingCinematicSamplePlanItem> samplePlan,
        int sourceFrameCount)
    {
        double totalWeight = 0.0;
        foreach (var sample in samplePlan)
        {
            string? failureReason = ValidateSampleSourceIndices(sample, sourceFrameCount)
                ?? ValidateSampleValues(sample);
            if (failureReason is not null)
            {
                return failureReason;
            }

            totalWeight += sample.PreviousWeight + sample.CurrentWeight;
        }

        return totalWeight > 0.0 && double.IsFinite(totalWeight)
            ? null
            : "cinematic-gpu-weight-sum";
    }

    private static string? ValidateSampleSourceIndices(
        RecordingCinematicSamplePlanItem sample,
        int sourceFrameCount)
    {
        // Both indices must fall inside the source list even when their weight is zero.
        return sample.PreviousSourceIndex is >= 0 && sample.PreviousSourceIndex < sourceFrameCount
            && sample.CurrentSourceIndex is >= 0 && sample.CurrentSourceIndex < sourceFrameCount
                ? null
                : "cinematic-gpu-source-index";
    }

    private static string? ValidateSampleValues(RecordingCinematicSamplePlanItem sample)
    {
        // float.IsFinite rejects NaN and both infinities. Negative weights are rejected too, while
        // zero is allowed.
        if (!float.IsFinite(sample.PreviousWeight) || sample.PreviousWeight < 0.0f)
        {
            return "cinematic-gpu-weight";
        }

        if (!float.IsFinite(sample.CurrentWeight) || sample.CurrentWeight < 0.0f)
        {
            return "cinematic-gpu-weight";
        }

        // Scale must be finite and strictly positive; the centre coordinates need only be finite.
        return !double.IsFinite(sample.Transform.Scale)
            || sample.Transform.Scale <= 0.0
            || !double.IsFinite(sample.Transform.CenterX)
            || !double.IsFinite(sample.Transform.CenterY)
                ? "cinematic-gpu-transform"
                : null;
    }

    /// <summary>
    /// Reuses the output, staging and source textures when the size is unchanged. Otherwise it
    /// releases every size-dependent resource and recreates output and staging at the new size, and
    /// UploadSource recreates source textures lazily.
    /// </summary>
    private void EnsureSizedResources(int width, int height)
    {
        if (_width == width && _height == height && _outputTexture is not null)
        {
            return;
        }

        ReleaseSizedResources();
        _width = width;
        _height = height;
        // The shader writes into an R8G8B8A8 unordered-access texture, while sources are B8G8R8A8
        // shader-resource textures.
        _outputTexture = CreateTexture(width, height, Format.R8G8B8A8_UNorm, BindFlags.UnorderedAccess);
        _outputView = _device.CreateUnorderedAccessView(_outputTexture);
        // Staging matches the output's size and format, which CopyResource in ReadBack requires.
        _stagingTexture = CreateStagingTexture(width, height);
    }

    /// <summary>
    /// Skips the upload when the slot already holds this handle's generation, so a frame reused
    /// across calls with the same handle reaches the GPU once. The stride is the source row pitch
    /// and must fit in a uint.
    /// </summary>
    private void UploadSource(RecordingCinematicGpuSourceHandle sourceHandle, byte[] source, int stride)
    {
        int slot = sourceHandle.Slot;
        if (_sourceTextures[slot] is null)
        {
            _sourceTextures[slot] = CreateTexture(_width, _height, Format.B8G8R8A8_UNorm, BindFlags.ShaderResource);
            _sourceViews[slot] = _device.CreateShaderResourceView(_sourceTextures[slot]!);
        }

        // Generation equality is the only cache key and pixel bytes are not compared, so changed
        // pixels need a new generation.
        if (_sourceGenerations[slot] == sourceHandle.Generation)
        {
            return;
        }

        _context.UpdateSubresource(source, _sourceTextures[slot]!, 0, checked((uint)stride));
        _sourceGenerations[slot] = sourceHandle.Generation;
    }

    /// <summary>
    /// Binds the weighted shader, sixteen source views, the output view and the constant buffer,
    /// then dispatches. It unbinds everything afterwards so no texture stays bound while ReadBack
    /// copies the output or a later upload updates a source.
    /// </summary>
    private void Dispatch(int width, int height)
    {
        _context.CSSetShader(_shader);
        _context.CSSetShaderResources(0, MaximumFrames, _boundSourceViews);
        _context.CSSetUnorderedAccessViews(0, 1, [_outputView!], []);
        _context.CSSetConstantBuffers(0, 1, [_constantBuffer]);
        checked
        {
            // Divides each side by 8, rounding up: 1920x1080 gives 240 by 135 groups, and a width
            // of 1 still gives one group.
            _context.Dispatch((uint)((width + 7) / 8), (uint)((height + 7) / 8), 1);
        }

        _context.CSSetShaderResources(0, MaximumFrames, _emptySourceViews);
        _context.CSSetUnorderedAccessViews(0, 1, [null], []);
        _context.CSSetConstantBuffers(0, 1, [null]);
        _context.CSSetShader(null);
    }

    /// <summary>
    /// Follows the same binding sequence as Dispatch, plus the linear clamp sampler at slot 0 for
    /// the camera shader.
    /// </summary>
    private void DispatchCamera(int width, int height)
    {
        _context.CSSetShader(_cameraShader);
        _context.CSSetShaderResources(0, MaximumFrames, _boundSourceViews);
        _context.CSSetUnorderedAccessViews(0, 1, [_outputView!], []);
        _context.CSSetSamplers(0, 1, [_linearClampSampler]);
        _context.CSSetConstantBuffers(0, 1, [_cameraConstantBuffer]);
        checked
        {
            _context.Dispatch((uint)((width + 7) / 8), (uint)((height + 7) / 8), 1);
        }

        _context.CSSetShaderResources(0, MaximumFrames, _emptySourceViews);
        _context.CSSetUnorderedAccessViews(0, 1, [null], []);
        _context.CSSetSamplers(0, 1, [null]);
        _context.CSSetConstantBuffers(0, 1, [null]);
        _context.CSSetShader(null);
    }

    /// <summary>
    /// Copies the output into the staging texture and maps it for reading; Map on a staging
    /// resource waits until the GPU has finished the copy. Rows are copied one at a time because
    /// the mapped RowPitch can exceed width*4 and the destination stride can differ from both. Only
    /// width*4 bytes per row are written, so destination padding is left unchanged.
    /// </summary>
    private unsafe void ReadBack(byte[] destination, int width, int height, int destinationStride)
    {
        _context.CopyResource(_stagingTexture!, _outputTexture!);
        var mapped = _context.Map(_stagingTexture!, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            byte* source = (byte*)mapped.DataPointer;
            int copyStride = checked(width * 4);
            for (int row = 0; row < height; row++)
            {
                byte* sourceRow = source + checked(row * (int)mapped.RowPitch);
                int destinationOffset = checked(row * destinationStride);
                new ReadOnlySpan<byte>(sourceRow, copyStride).CopyTo(destination.AsSpan(destinationOffset, copyStride));
            }
        }
        finally
        {
            // Unmap runs even if a row copy throws, so the staging texture is never left mapped.
            _context.Unmap(_stagingTexture!, 0);
        }
    }

    /// <summary>
    /// Creates one mip level and one array slice, with no multisampling and no CPU access. checked
    /// makes a negative width or height throw instead of wrapping to a huge uint.
    /// </summary>
    private ID3D11Texture2D CreateTexture(int width, int height, Format format, BindFlags bindFlags)
    {
        var description = checked(new Texture2DDescription(
            format,
            (uint)width,
            (uint)height,
            1,
            1,
            bindFlags,
            ResourceUsage.Default,
            CpuAccessFlags.None,
            1,
            0,
            ResourceOptionFlags.None));
        return _device.CreateTexture2D(ref description);
    }

    private ID3D11Texture2D CreateStagingTexture(int width, int height)
    {
        var description = checked(new Texture2DDescription(
            Format.R8G8B8A8_UNorm,
            (uint)width,
            (uint)height,
            1,
            1,
            BindFlags.None,
            ResourceUsage.Staging,
            CpuAccessFlags.Read,
            1,
            0,
            ResourceOptionFlags.None));
        return _device.CreateTexture2D(ref description);
    }

    /// <summary>
    /// Pins the byte array so its address stays fixed while the device reads the bytecode; no class
    /// linkage is used.
    /// </summary>
    private static unsafe ID3D11ComputeShader CreateComputeShader(ID3D11Device device, byte[] shaderBytecode)
    {
        fixed (byte* bytecode = shaderBytecode)
        {
            return device.CreateComputeShader(bytecode, checked((nuint)shaderBytecode.Length), null);
        }
    }

    /// <summary>
    /// Finds the one manifest resource whose name ends with the suffix, using ordinal comparison.
    /// SingleOrDefault throws InvalidOperationException when more than one name matches, which,
    /// like a missing resource, reaches TryCreate as an invalid-operation failure.
    /// </summary>
    private static byte[] LoadShaderBytecode(string resourceSuffix)
    {
        Assembly assembly = typeof(RecordingCinematicGpuAccumulator).Assembly;
        string? resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith(resourceSuffix, StringComparison.Ordinal));
        if (resourceName is null)
        {
            throw new InvalidOperationException("The embedded Cinematic GPU blend shader was not found.");
        }

        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException("The embedded Cinematic GPU blend shader could not be opened.");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }

    /// <summary>
    /// Disposes views before their textures. Generations return to 0 so every slot is re-uploaded
    /// after a resize, and width and height return to 0 so EnsureSizedResources cannot treat the
    /// released set as current.
    /// </summary>
    private void ReleaseSizedResources()
    {
        for (int index = 0; index < MaximumFrames; index++)
        {
            _sourceViews[index]?.Dispose();
            _sourceViews[index] = null;
            _sourceGenerations[index] = 0;
            _boundSourceViews[index] = null;
            _sourceTextures[index]?.Dispose();
            _sourceTextures[index] = null;
        }
        _outputView?.Dispose();
        _outputView = null;
        _outputTexture?.Dispose();
        _outputTexture = null;
        _stagingTexture?.Dispose();
        _stagingTexture = null;
        _width = 0;
        _height = 0;
    }

    /// <summary>
    /// A second call does nothing. Resources are released dependants first and the device last, and
    /// accumulate calls on a disposed instance throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        ReleaseSizedResources();
        _linearClampSampler.Dispose();
        _cameraConstantBuffer.Dispose();
        _constantBuffer.Dispose();
        _cameraShader.Dispose();
        _shader.Dispose();
        _context.Dispose();
        _device.Dispose();
    }

    /// <summary>
    /// Maps generations to slots round-robin: generation 1 gets slot 0, 16 gets slot 15, and 17
    /// wraps back to slot 0. Any sixteen consecutive generations therefore use sixteen different
    /// slots. Zero or negative generations throw.
    /// </summary>
    public static RecordingCinematicGpuSourceHandle CreateSourceHandle(long generation)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(generation);
        return new RecordingCinematicGpuSourceHandle(checked((int)((generation - 1) % MaximumFrames)), generation);
    }

    /// <summary>
    /// Four uints fill the first 16-byte register, with Padding0 as the fourth, and sixteen floats
    /// fill four more, for 80 bytes in all.
    /// </summary>
    private readonly struct BlendConstants
    {
        public readonly uint Width;
        public readonly uint Height;
        public readonly uint FrameCount;
        public readonly uint Padding0;
        public readonly float Weight0;
        public readonly float Weight1;
        public readonly float Weight2;
        public readonly float Weight3;
        public readonly float Weight4;
        public readonly float Weight5;
        public readonly float Weight6;
        public readonly float Weight7;
        public readonly float Weight8;
        public readonly float Weight9;
        public readonly float Weight10;
        public readonly float Weight11;
        public readonly float Weight12;
        public readonly float Weight13;
        public readonly float Weight14;
        public readonly float Weight15;

        /// <summary>
        /// Reads exactly sixteen weights, so the span must hold at least MaximumFrames entries;
        /// entries past frameCount are copied as well.
        /// </summary>
        private BlendConstants(int width, int height, int frameCount, ReadOnlySpan<float> weights)
        {
            Width = checked((uint)width);
            Height = checked((uint)height);
            FrameCount = checked((uint)frameCount);
            Padding0 = 0;
            Weight0 = weights[0];
            Weight1 = weights[1];
            Weight2 = weights[2];
            Weight3 = weights[3];
            Weight4 = weights[4];
            Weight5 = weights[5];
            Weight6 = weights[6];
            Weight7 = weights[7];
            Weight8 = weights[8];
            Weight9 = weights[9];
            Weight10 = weights[10];
            Weight11 = weights[11];
            Weight12 = weights[12];
            Weight13 = weights[13];
            Weight14 = weights[14];
            Weight15 = weights[15];
        }

        public static BlendConstants Create(int width, int height, int frameCount, ReadOnlySpan<float> weights)
        {
            return new BlendConstants(width, height, frameCount, weights);
        }
    }

    private unsafe partial struct CameraBlendConstants
    {
        /// <summary>
        /// Four uints fill the first 16-byte register. Two arrays of MaximumSamples * 4 floats
        /// follow, four per sample each, for 2064 bytes in total.
        /// </summary>
        public uint Width;
        public uint Height;
        public uint FrameCount;
        public uint SampleCount;
        /// <summary>
        /// Fixed-size buffers keep the arrays inline in the struct, so UpdateSubresource copies the
        /// whole block as one value; they need the unsafe modifier.
        /// </summary>
        private fixed float _sourceWeights[MaximumSamples * 4];
        private fixed float _transforms[MaximumSamples * 4];
    }
}
